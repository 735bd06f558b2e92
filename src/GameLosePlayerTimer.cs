/*
 * Counts down from 60 seconds in a text field, updating it once per second. It hides the
 * lose-player timer panel through DialogManager when the count reaches zero or when
 * StopWaitingPlayerTimer is called.
 */
using UnityEngine;
using TMPro;
using System.Collections;

public class GameLosePlayerTimer : MonoBehaviour
{
    public TextMeshProUGUI timerText;
    private Coroutine _timerCoroutine;
    
    void Start()
    {
        StartWaitingPlayerTimer(60);
    }
    
    private void StartWaitingPlayerTimer(int seconds)
    {
        // Stopping any earlier countdown keeps two coroutines from writing to the text at once.
        if (_timerCoroutine != null)
            StopCoroutine(_timerCoroutine);

        _timerCoroutine = StartCoroutine(TimerCountdown(seconds));
    }

    private IEnumerator TimerCountdown(int seconds)
    {
        int secondsRemaining = seconds;

        while (secondsRemaining > 0)
        {
            timerText.text = secondsRemaining.ToString();
            yield return new WaitForSeconds(1f);
            secondsRemaining--;

            // The last value written to the text is 1; the panel is hidden before a 0 would be
            // shown.
            if (secondsRemaining <= 0)
            {
                DialogManager.Instance.HideGameLosePlayerTimerPanel();
            }
        }
    }

    public void StopWaitingPlayerTimer()
    {
        if (_timerCoroutine != null)
        {
            StopCoroutine(_timerCoroutine);
            _timerCoroutine = null;
        }
        
        DialogManager.Instance.HideGameLosePlayerTimerPanel();
    }
}
