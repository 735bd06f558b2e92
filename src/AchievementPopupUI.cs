/*
 * Shows a localized achievement level-up message, then fades the popup in, holds it, fades it out
 * and destroys its own GameObject. Setup builds the text and starts the FadeAndDestroy coroutine,
 * so the popup's whole lifetime runs from that one call.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class AchievementPopupUI : MonoBehaviour
{
    [SerializeField] private TMP_Text achievementNameTxt;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private float displayTime = 5f;

    public void Setup(string achievementName, int level)
    {
        var value = LocalizationManager.Instance.GetLocalizedValue(achievementName);
        // The localized template gets the achievement name as argument 0 and the level as argument
        // 1, each wrapped in the same TMP color tag.
        var message = string.Format(LocalizationManager.Instance.GetLocalizedValue("achievement-levelup-message"),
            "<color=#FFE584>" + value + "</color>",
            $"<color=#FFE584>{level}</color>");

        achievementNameTxt.text = message;

        StartCoroutine(FadeAndDestroy());
    }

    private IEnumerator FadeAndDestroy()
    {
        var fadeIn = 0f;
        var fadeDuration = 0.5f;
        canvasGroup.alpha = 0f;

        while (fadeIn < 1f)
        {
            // Dividing by fadeDuration makes alpha rise from 0 to 1 over about half a second
            // whatever the frame rate; at 60 fps each frame adds about 0.033.
            fadeIn += Time.deltaTime / fadeDuration;
            canvasGroup.alpha = Mathf.Clamp01(fadeIn);
            yield return null;
        }

        var timer = 0f;


        // Canvas Alpha 1 확정 (혹시 모를 오차 방지)
        canvasGroup.alpha = 1f;
        PlayGameSound.Instance.GameEffect(SoundType.AchievementPopup);

        while (timer < displayTime)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        // 서서히 사라지는 Fade-out 효과
        var fadeOut = 1f;

        while (fadeOut > 0f)
        {
            fadeOut -= Time.deltaTime / fadeDuration;
            canvasGroup.alpha = Mathf.Clamp01(fadeOut);
            yield return null;
        }

        Destroy(gameObject);
    }
}
