/*
 * Makes a TextMeshPro text blink without end by fading its alpha up to 1 and back down to 0,
 * waiting waitTime between fades. The loop restarts each time the object is enabled. QuitGame is a
 * separate hook that closes the application.
 */
using UnityEngine;
using TMPro;
using System.Collections;

public class TextFader : MonoBehaviour
{
    public TextMeshProUGUI textMeshPro;

    public float fadeDuration = 1f;
    public float waitTime = 0.1f;

    private void OnEnable()
    {
        // Stops any earlier loop so that two fades never run against the same color.
        StopAllCoroutines();
        StartCoroutine(FadeText());
    }

    private IEnumerator FadeText()
    {
        while (true)
        {
            // Fade to fully visible
            yield return FadeTextToAlpha(1f);
            yield return new WaitForSeconds(waitTime);

            // Fade to fully invisible
            yield return FadeTextToAlpha(0f);
            yield return new WaitForSeconds(waitTime);
        }
    }

    private IEnumerator FadeTextToAlpha(float targetAlpha)
    {
        var color = textMeshPro.color;
        // Each fade starts from the current alpha, so an interrupted fade continues from wherever
        // the text is.
        var startAlpha = color.a;

        for (float t = 0.01f; t < fadeDuration; t += Time.deltaTime)
        {
            var currentAlpha = Mathf.Lerp(startAlpha, targetAlpha, t / fadeDuration);
            color.a = currentAlpha;
            textMeshPro.color = color;
            yield return null;
        }

        // The loop ends just short of fadeDuration, so the target alpha is set exactly here.
        color.a = targetAlpha;
        textMeshPro.color = color;
    }

    public void QuitGame()
    {
        Application.Quit();
    }
}
