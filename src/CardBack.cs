/*
 * Drives one face-down card in the UI. Glow objects and tint react to pointer enter and exit, and
 * clicks toggle this card's index in GameCardUIManager's discard selection during the local
 * player's turn. Start gives each card its own copy of the shader material, and OnDestroy destroys
 * it, so dissolve values set here affect only this card's image. Two coroutines raise the dissolve
 * property and then destroy the card's GameObject, while EndSelectionPhase resets dissolve and
 * tint instead.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CardBack : MonoBehaviour
{
    [SerializeField]
    private GameObject redGlowObject;
    [SerializeField]
    private GameObject whiteGlowObject;

    [SerializeField]
    private Image image;

    [SerializeField]
    private Material originalMaterial;

    [SerializeField]
    private string dissolveProperty = "_DissolveAmount";

    [SerializeField]
    private float dissolveDuration = 0.5f;

    private Material instanceMaterial;
    /// <summary>
    /// Index this card reports to GameCardUIManager; it stays 0 until SetCardIndex is called.
    /// </summary>
    private int cardIndex;

    private void Start()
    {
        redGlowObject.SetActive(false);
        whiteGlowObject.SetActive(false);

        // Создаем экземпляр материала
        instanceMaterial = Instantiate(originalMaterial);
        image.material = instanceMaterial;
    }

    private void OnDestroy()
    {
        // Уничтожаем экземпляр материала вместе с картой
        if (instanceMaterial != null) Destroy(instanceMaterial);
    }

    public void Highlight(bool isHighlighted)
    {
        whiteGlowObject.SetActive(isHighlighted);
    }

    public void SetCardIndex(int index)
    {
        cardIndex = index;
    }

    public void OnPointerClick()
    {
        if (!Player.LocalPlayer.MyTurn)
            return;
        // Проверяем, находимся ли мы в фазе, где нужно выбирать карты
        if (!GameCardUIManager.Instance.IsSelectingDiscardPhase())
            return;

        // A selected card is deselected, and an unselected one is selected only while the manager
        // allows more. Completion is checked afterwards even when neither branch ran.
        if (GameCardUIManager.Instance.IsCardSelected(cardIndex))
        {
            GameCardUIManager.Instance.DeselectCard(cardIndex);
            SetSelectedVisual(false);
        }
        else if (GameCardUIManager.Instance.CanSelectMoreCards())
        {
            GameCardUIManager.Instance.SelectCard(cardIndex);
            SetSelectedVisual(true);
        }

        // Если выбрано достаточно карт, запускаем завершение
        if (GameCardUIManager.Instance.IsSelectionComplete())
        {
            GameCardUIManager.Instance.ConfirmDiscardSelection();
        }
    }

    private void SetSelectedVisual(bool selected)
    {
        // Selected cards get a dark red tint, and pointer enter and exit leave that tint alone
        // while the card stays selected.
        image.color = selected ? new Color(0.6f, 0.2f, 0.2f) : Color.white;
    }

    public IEnumerator EndSelectionPhase()
    {
        // After a 0.1 s wait, clears both any dissolve and the selected tint.
        yield return new WaitForSeconds(0.1f);
        instanceMaterial.SetFloat(dissolveProperty, 0f);
        image.color = Color.white;
    }

    public void OnPointerEnter()
    {
        redGlowObject.SetActive(true);

        // Если карта выбрана — не меняем её цвет
        if (GameCardUIManager.Instance != null && GameCardUIManager.Instance.IsCardSelected(cardIndex))
        {
            return;
        }

        // Lighter red hover tint, applied only to unselected cards.
        image.color = new Color(0.792f, 0.498f, 0.498f);
    }

    public void OnPointerExit()
    {
        redGlowObject.SetActive(false);

        if (GameCardUIManager.Instance != null && GameCardUIManager.Instance.IsCardSelected(cardIndex))
        {
            return;
        }

        image.color = Color.white;
    }

    public IEnumerator DissolveOpponentCardDiscard()
    {
        // Opponent discards stop at dissolve 0.8, not the 1 used by DissolveAllCards, and then the
        // card is destroyed.
        yield return StartCoroutine(DissolveCurrentCard());
    }

    private IEnumerator DissolveCurrentCard()
    {
        float elapsedTime = 0f;

        while (elapsedTime < dissolveDuration)
        {
            elapsedTime += Time.deltaTime;
            // Mathf.Lerp clamps progress to 0..1, so a final frame past dissolveDuration still
            // caps at 0.8. For example, with a 0.5 s duration, at 0.25 s progress is 0.5 and
            // dissolve is 0.4.
            float progress = elapsedTime / dissolveDuration;

            // Плавно увеличиваем растворение
            float currentDissolve = Mathf.Lerp(0f, 0.8f, progress);
            instanceMaterial.SetFloat(dissolveProperty, currentDissolve);

            yield return null;
        }

        // Обеспечиваем полное растворение в конце
        instanceMaterial.SetFloat(dissolveProperty, 0.8f);

        // Удаляем объект
        Destroy(gameObject);
    }

    public void StartDissolveCards()
    {
        // The coroutine runs on this component, so it stops if the object is deactivated or
        // destroyed first. With dissolveDuration at 0 or less, the loop is skipped and the card is
        // destroyed at once.
        StartCoroutine(DissolveAllCards());
    }

    private IEnumerator DissolveAllCards()
    {
        float elapsedTime = 0f;

        while (elapsedTime < dissolveDuration)
        {
            elapsedTime += Time.deltaTime;
            float progress = elapsedTime / dissolveDuration;

            // Плавно увеличиваем растворение
            float currentDissolve = Mathf.Lerp(0f, 1f, progress);
            instanceMaterial.SetFloat(dissolveProperty, currentDissolve);

            yield return null;
        }

        // Обеспечиваем полное растворение в конце
        instanceMaterial.SetFloat(dissolveProperty, 1f);

        // Удаляем объект
        Destroy(gameObject);
    }
}
