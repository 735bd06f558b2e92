/*
 * Shows one card to a spectator, filling a small view and an enlarged zoom view from deck data and
 * localized strings, and keeps the small view bobbing and swaying in a loop. Pointer enter places
 * the zoom canvas toward the screen centre and activates it, and a coroutine later scales it up
 * and makes it visible. Pointer exit hides it at once. SetCard only applies a card once
 * DeckService reports ready, and UpdateText reapplies the stored card.
 */
#region

using System.Collections;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#endregion

public class SpectatorCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ILocalizable
{
    [SerializeField] public Card card;
    [SerializeField] private Canvas cardHandCanvas;
    [SerializeField] private Canvas cardTableZoomCanvas;
    [SerializeField] private TextMeshProUGUI title;
    [SerializeField] private TextMeshProUGUI coast;
    [SerializeField] private TextMeshProUGUI description;
    [SerializeField] private Image image;
    [SerializeField] private GameObject glow;
    [SerializeField] private TextMeshProUGUI titleZoomTable;
    [SerializeField] private TextMeshProUGUI coastZoomTable;
    [SerializeField] private TextMeshProUGUI descriptionZoomTable;
    [SerializeField] private Image imageZoomTable;
    [SerializeField] private float delayBeforeShowingBack = 0.1f;
    [SerializeField] float amplitudeY = 1;
    [SerializeField] float amplitudeRotation = 1f;
    [SerializeField] float duration2 = 5;
    public float tableScaleFactor = 2f;
    private Vector2 originalPosition;
    private Quaternion originalRotation;
    private Vector2 lastPointerPosition;
    private Transform tableHandTransform;
    private Vector3 originalLocalPosition;
    private Coroutine _trackCardHover;
    private Coroutine _trackCardTableHover;
    /// <summary>
    /// Captured in Awake before the floating animation shrinks the card to 85%, so the zoom scale
    /// is based on the unshrunk size.
    /// </summary>
    private Vector3 originalScale;
    /// <summary>
    /// Length in seconds of each zoom scale tween.
    /// </summary>
    private float duration = 0.1f;

    private void Awake()
    {
        // Paired with the unregister call in OnDestroy.
        LocalizationManager.Instance.RegisterLocalizedComponent(this);
        originalScale = transform.localScale;
        originalLocalPosition = transform.localPosition;
    }

    private void Start()
    {
        StartFloatingAnimation();
    }

    private void OnDestroy()
    {
        if (LocalizationManager.Instance != null)
        {
            LocalizationManager.Instance.UnregisterLocalizedComponent(this);
        }

        // Kills the infinite yoyo loops started in StartFloatingAnimation so they stop driving
        // this transform once it is destroyed.
        transform.DOKill(false);
        if (cardTableZoomCanvas != null)
        {
            cardTableZoomCanvas.transform.DOKill(false);
        }
    }


    public void OnPointerEnter(PointerEventData eventData)
    {
        var worldPoint = transform.position;
        var screenPoint = Camera.main.WorldToScreenPoint(worldPoint);

        // Integer division, so an odd width rounds the centre down.
        var screenCenterX = Screen.width / 2;
        var offsetValue = Screen.width * 0.15f;

        Vector3 newScreenPoint;
        // Shifts the zoom view 15% of the screen width toward the centre, so it stays on screen.
        // With a width of 1920, a card at x=1500 gets its zoom at x=1212.
        if (screenPoint.x > screenCenterX)
            newScreenPoint = new Vector3(screenPoint.x - offsetValue, screenPoint.y, screenPoint.z);

        else
            newScreenPoint = new Vector3(screenPoint.x + offsetValue, screenPoint.y, screenPoint.z);

        var newWorldPoint = Camera.main.ScreenToWorldPoint(newScreenPoint);

        // Keeps the card's own z rather than the depth returned by ScreenToWorldPoint.
        cardTableZoomCanvas.transform.position =
            new Vector3(newWorldPoint.x, newWorldPoint.y, transform.position.z);
        cardTableZoomCanvas.gameObject.SetActive(true);

        // Stops any earlier pending show, so a quick re-enter leaves only one delayed show
        // running.
        if (_trackCardTableHover != null)
        {
            StopCoroutine(_trackCardTableHover);
            _trackCardTableHover = null;
        }

        _trackCardTableHover = StartCoroutine(ShowCardBackWithDelay(delayBeforeShowingBack));
    }

    private IEnumerator ShowCardBackWithDelay(float delay)
    {
        yield return new WaitForSeconds(delay);

        // OnPointerExit deactivates the canvas, so an exit during the delay cancels the
        // enlargement.
        if (!cardTableZoomCanvas.gameObject.activeSelf)
            yield break;


        glow.SetActive(true);
        cardTableZoomCanvas.transform.DOScale(originalScale * tableScaleFactor, duration);
        cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 1;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        glow.SetActive(false);
        cardTableZoomCanvas.transform.DOScale(originalScale, duration);
        cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 0;
        cardTableZoomCanvas.gameObject.SetActive(false);
    }

    public void UpdateText()
    {
        // The `!this` check uses Unity's destroyed-object test, which covers a component that is
        // still registered after being destroyed.
        if (!this || !isActiveAndEnabled) return;
        if (card == null) return;
        SetCard(card);
    }


    public void SetCard(Card currentCard)
    {
        // Returns before storing the card, so a call made too early leaves the previous card in
        // place.
        if (!DeckService.IsReady()) return;
        card = currentCard;
        var cardData = DeckService.Deck.cards.FirstOrDefault(c => c.card.id == card.id);


        // If the id is absent from the deck, both views keep whatever they showed before.
        if (cardData == null) return;
        image.sprite = cardData.sprite;
        title.text = LocalizationManager.Instance.GetLocalizedValue("card.title." + card.id);
        description.text = LocalizationManager.Instance.GetLocalizedValue("card.description." + card.id);
        coast.text = cardData.card.coast.ToString();


        imageZoomTable.sprite = cardData.sprite;
        titleZoomTable.text = LocalizationManager.Instance.GetLocalizedValue("card.title." + card.id);
        descriptionZoomTable.text = LocalizationManager.Instance.GetLocalizedValue("card.description." + card.id);
        coastZoomTable.text = cardData.card.coast.ToString();

        var cardIndex = Player.LocalPlayer.GetCardIndexById(card.id);


        var rectTransform = GetComponent<RectTransform>();

        // Sets the height from the card's index as the local player resolves it: 0→250, 1→270,
        // 2→290. Any other index leaves the height unchanged.
        switch (cardIndex)
        {
            case 0:
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 250);
                break;
            case 1:
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 270);
                break;
            case 2:
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 290);
                break;
        }
    }


    private void StartFloatingAnimation()
    {
        transform.DOScale(originalScale * .85f, 0.5f).SetEase(Ease.OutQuad);
        // Each leg of the infinite yoyo lasts duration2, moving between the starting y and that y
        // plus amplitudeY.
        transform.DOLocalMoveY(originalLocalPosition.y + amplitudeY, duration2)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);

        // Each rotation leg takes half of duration2, so the card completes one full sway during
        // each leg of the bob.
        transform.DOLocalRotate(new Vector3(0, amplitudeRotation, 0), duration2 / 2, RotateMode.Fast)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
    }
}
