/*
 * Shows a 60-second countdown while a match request is pending and destroys its GameObject when
 * the countdown reaches zero. StopMatchRequestTimer stops the countdown and sends a cancel command
 * through the local player. Instance points to whichever timer woke last.
 */
using System.Collections;
using UnityEngine;
using TMPro;

public class MatchRequestTimer : MonoBehaviour
{
    public static MatchRequestTimer Instance;
    public TextMeshProUGUI timerText;
    private const int TimeInSeconds = 60;
    private Coroutine timerCoroutine;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Each re-enable restarts from 60. The previous coroutine is stopped first so that two
    /// countdowns never tick at once.
    /// </summary>
    private void OnEnable()
    {
        if (timerCoroutine != null)
        {
            StopCoroutine(timerCoroutine);
        }

        timerCoroutine = StartCoroutine(TimerCountdown());
    }

    private void OnDestroy()
    {
        if (timerCoroutine != null)
        {
            StopCoroutine(timerCoroutine);
        }
    }

    private IEnumerator TimerCountdown()
    {
        int secondsRemaining = TimeInSeconds;

        // Trace: the text shows 60, then 59, down to 1. After the last one-second wait the count
        // hits 0 and the object is destroyed, so 0 is never displayed.
        while (secondsRemaining > 0)
        {
            timerText.text = secondsRemaining.ToString();

            yield return new WaitForSeconds(1f);
            secondsRemaining--;

            if (secondsRemaining == 0)
            {
                Destroy(gameObject);
            }
        }
    }

    public void StopMatchRequestTimer()
    {
        if (timerCoroutine != null)
        {
            StopCoroutine(timerCoroutine);
        }

        // The cancel command is sent even when no countdown was running, and this call does not
        // destroy the timer object.
        Player.LocalPlayer.CmdCancelPlayerRequest();
    }
}
