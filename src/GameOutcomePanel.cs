/*
 * Plays the end-of-match presentation. ShowMatchResult shakes the canvas, stops the music, hands
 * its clips to SoundManager, flies both castles to their targets with DOTween and fades in the
 * finish canvas group. It then turns on effects for the given outcome string. Victory and Defeat
 * also show a winner panel after 2.5 seconds, Draw only hides both turn effects, and any other
 * string gets just the shared steps. Both return-to-lobby methods share one flag, so only the
 * first click starts a MatchLoader transition.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class GameOutcomePanel : MonoBehaviour
{
    [SerializeField] private Transform playerCastleObject;
    [SerializeField] private Transform opponentCastleObject;
    [SerializeField] private Transform playerCastleTarget;
    [SerializeField] private Transform opponentCastleTarget;
    [SerializeField] private GameObject playerOutcomeEffectPanel;
    [SerializeField] private GameObject playerShowTurnEffect;
    [SerializeField] private GameObject playerWinnerPanelObject;
    [SerializeField] private GameObject opponentWinnerPanelObject;
    [SerializeField] private GameObject opponentOutcomeEffectPanel;
    [SerializeField] private GameObject opponentShowTurnEffect;
    [SerializeField] private GameObject backToLobbyButton;
    [SerializeField] private CanvasGroup finishCanvasGroup;
    [SerializeField] private float fadeDuration = 2f;
    
    [SerializeField] private float flyDuration = 1f;
    [SerializeField] private Ease flyEase = Ease.Flash;
    
    public List<AudioClip> audioClips;

    /// <summary>
    /// Set by either return method and never cleared, so every later click on this instance is
    /// ignored.
    /// </summary>
    private bool isProcessing;
    
    private Coroutine fadeCoroutine;

    
    public void ShowMatchResult(string outcome)
    {
        CanvasShake.Instance.StartShake();
        SoundManager.Instance?.StopMusic();
        SoundManager.Instance?.SetAudioClips(audioClips);
        backToLobbyButton.SetActive(true);
        AnimateCastlesToFinishPositions();
        FadeInFinishUI();
        
        // Outcome strings are matched exactly, including case.
        switch (outcome)
        {
            case "Victory":
                playerOutcomeEffectPanel.SetActive(true);
                playerShowTurnEffect.SetActive(true);
                opponentShowTurnEffect.SetActive(false);
                // With the default durations, the 2.5-second wait outlasts the 1-second flight and
                // the 2-second fade, so the winner panel appears after both have ended.
                StartCoroutine(PlayImpactEffect(playerWinnerPanelObject));
                break;
            case "Defeat":
                opponentOutcomeEffectPanel.SetActive(true);
                playerShowTurnEffect.SetActive(false);
                opponentShowTurnEffect.SetActive(true);
                StartCoroutine(PlayImpactEffect(opponentWinnerPanelObject));
                break;
            case "Draw":
                playerShowTurnEffect.SetActive(false);
                opponentShowTurnEffect.SetActive(false);
                break;
            default:
            {
                break;
            }
        }
    }
    
    private IEnumerator PlayImpactEffect(GameObject targetObject)
    {
        yield return new WaitForSeconds(2.5f);
        targetObject.SetActive(true);
    }
    
    private void AnimateCastlesToFinishPositions()
    {
        if (playerCastleObject != null && playerCastleTarget != null)
        {
            playerCastleObject.DOMove(playerCastleTarget.position, flyDuration)
                .SetEase(flyEase);
        }

        if (opponentCastleObject != null && opponentCastleTarget != null)
        {
            opponentCastleObject.DOMove(opponentCastleTarget.position, flyDuration)
                .SetEase(flyEase);
        }
    }

    private void FadeInFinishUI()
    {
        if (finishCanvasGroup == null) return;

        // Calling this again restarts the fade from alpha 0 instead of letting two fades fight
        // over alpha.
        if (fadeCoroutine != null)
            StopCoroutine(fadeCoroutine);

        finishCanvasGroup.gameObject.SetActive(true);
        fadeCoroutine = StartCoroutine(FadeCanvasGroup(finishCanvasGroup, 0f, 1f, fadeDuration));
    }

    private IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float from, float to, float duration)
    {
        float time = 0f;
        canvasGroup.alpha = from;

        while (time < duration)
        {
            time += Time.deltaTime;
            // Alpha follows elapsed time divided by duration; with a duration of 2 and 0.5 seconds
            // elapsed, alpha is 0.25. Lerp clamps the ratio, so overshooting stays at the target.
            canvasGroup.alpha = Mathf.Lerp(from, to, time / duration);
            yield return null;
        }

        // If duration is zero or less, the loop is skipped and this line alone sets the final
        // alpha.
        canvasGroup.alpha = to;
    }

    public void ReturnToLobby()
    {
        if (isProcessing) return;
        
        isProcessing = true;
        
        // If no MatchLoader exists, the flag still stays set and the button does nothing
        // afterwards.
        if (MatchLoader.Instance)
        {
            StartCoroutine(MatchLoader.Instance.UnloadGameAndLoadLobby());
        }
    }

    public void ReturnToLobbyFromTutorial()
    {
        if (isProcessing) return;
        
        isProcessing = true;
        
        if (MatchLoader.Instance)
        {
            StartCoroutine(MatchLoader.Instance.UnloadTutorialAndLoadLobby());
        }
    }
}
