/*
 * Plays one intro clip on demand. Awake sets the VideoPlayer for a single run without autoplay.
 * PlayVideo prepares the clip if needed, polls until it is ready and starts it. It then fades an
 * optional overlay out over fadeDuration seconds and hides it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Video;

public class IntroVideoController : MonoBehaviour
{
    [Header("Video Player")]
    [SerializeField] private VideoPlayer videoPlayer;

    [Header("Optional Fade Image")]
    [SerializeField] private CanvasGroup fadeImage;
    [SerializeField] private float fadeDuration = 1f;

    private bool isPrepared = false;

    void Awake()
    {
        if (videoPlayer != null)
        {
            videoPlayer.playOnAwake = false;
            videoPlayer.waitForFirstFrame = true;
            videoPlayer.skipOnDrop = false;
            videoPlayer.isLooping = false;
        }
    }

    public async void PlayVideo()
    {
        if (videoPlayer == null)
            return;

        // Si no está preparado, lo preparamos primero
        if (!videoPlayer.isPrepared)
        {
            videoPlayer.Prepare();

            // Task.Yield on Unity's main thread resumes on a later frame, so the poll does not
            // block while preparation runs.
            while (!videoPlayer.isPrepared)
                await System.Threading.Tasks.Task.Yield();
        }

        videoPlayer.Play();

        // Opcional: fade suave si hay imagen
        if (fadeImage != null)
            StartCoroutine(FadeOutImage());
    }

    private IEnumerator FadeOutImage()
    {
        float elapsed = 0f;

        // Alpha falls linearly from 1 to 0; for example, with fadeDuration 1 and 0.25 s elapsed it
        // is 0.75. The final assignment covers any overshoot.
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            fadeImage.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeDuration);
            yield return null;
        }

        fadeImage.alpha = 0f;
        fadeImage.gameObject.SetActive(false);
    }
}
