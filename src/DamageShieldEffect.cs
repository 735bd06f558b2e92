/*
 * Shows a change to the shield as a floating number above the card. ShowShieldDamage spawns a text
 * prefab as a child and starts a coroutine that moves it up 100 units and fades it out over two
 * seconds, then destroys it.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class DamageShieldEffect : MonoBehaviour
{
    [SerializeField] private GameObject damageTextPrefab;
    [SerializeField] private GameObject healTextPrefab;

    private readonly Vector3 moveDistance = new(0, 100, 0);
    private const float AnimationDuration = 2.0f;
    private Coroutine coroutineDamageEffect;

    public void ShowShieldDamage(int damageAmount)
    {
        // A positive amount picks the heal prefab, while zero or a loss picks the damage prefab.
        GameObject newDamageTextInstance = Instantiate(damageAmount > 0 ? healTextPrefab : damageTextPrefab, transform);
        newDamageTextInstance.transform.localPosition = Vector3.zero;

        TextMeshProUGUI newDamageText = newDamageTextInstance.GetComponent<TextMeshProUGUI>();

        CanvasGroup canvasGroup = newDamageTextInstance.GetComponent<CanvasGroup>();
        // The fade works through the CanvasGroup's alpha, so one is added when the prefab has
        // none.
        if (canvasGroup == null)
        {
            canvasGroup = newDamageTextInstance.AddComponent<CanvasGroup>();
        }

        // Positives get a "+" prefix and negatives keep their own minus, so 3 shows "+3" and -3
        // shows "-3".
        newDamageText.text = damageAmount > 0 ? $"+{damageAmount}" : $"{damageAmount}";

        StartCoroutine(AnimateDamageText(newDamageTextInstance, newDamageText.rectTransform, canvasGroup));
    }

    private IEnumerator AnimateDamageText(GameObject damageTextInstance, RectTransform rectTransform, CanvasGroup canvasGroup)
    {
        float elapsed = 0f;
        Vector3 originalPosition = rectTransform.anchoredPosition;

        // Set opacity to full initially
        canvasGroup.alpha = 1f;

        while (elapsed < AnimationDuration)
        {
            elapsed += Time.deltaTime;
            // t reaches or slightly passes 1 on the final frame; Lerp clamps it, so the end state
            // is exactly 100 units up at alpha 0.
            float t = elapsed / AnimationDuration;

            // Move upwards over time
            rectTransform.anchoredPosition = Vector3.Lerp(originalPosition, originalPosition + moveDistance, t);

            // Fade out over time
            canvasGroup.alpha = Mathf.Lerp(1f, 0f, t);

            yield return null;
        }

        // Destroy the damage text after the animation
        Destroy(damageTextInstance);
    }
}
