/*
 * Drives a three-option pick panel. A click records index 0, 1 or 2, plays that panel's particles,
 * locks further picks and sends the index through the local player's command. ReloadChoose and
 * SyncStone reset or restore the lock and the pick, then restart a one-second countdown coroutine.
 * Each of them stops the previous countdown first, so at most one runs. Awake keeps the first
 * instance as Instance and destroys the GameObject of any later one.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoneGame : MonoBehaviour
{
    #region Declaration

    /// <summary>
    /// Holds 0, 1 or 2 for a pick, and -1 once a draw or an unpicked sync clears it.
    /// </summary>
    private int _playerChoose;
    /// <summary>
    /// While true, clicks are ignored. MakeChoice and a sync with a pick set it, and ReloadChoose
    /// or a sync without a pick clears it.
    /// </summary>
    private bool _playerChooseSetup;
    public GameObject rockEffect;
    public GameObject scissorsEffect;
    public GameObject paperEffect;

    public static StoneGame Instance { get; private set; }
    public TextMeshProUGUI notificationAlert;

    public TextMeshProUGUI timerCounter;

    private Coroutine _trackLocalTimeCoroutine;

    #endregion Declaration

    #region Events RegisterMethod

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            return;
        }
        if (Instance != this) Destroy(gameObject);
    }
    
    /// <summary>
    /// The check keeps a destroyed duplicate from clearing the live instance's reference.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void OnRockPanelClick()
    {
        // Checking here, and not only in MakeChoice, stops a late click from overwriting the pick
        // or replaying particles after the lock.
        if (_playerChooseSetup) return;
        _playerChoose = 0;
        SelectHoverEffect(rockEffect);
        MakeChoice();
    }

    public void OnScissorsPanelClick()
    {
        if (_playerChooseSetup) return;
        _playerChoose = 1;
        SelectHoverEffect(scissorsEffect);
        MakeChoice();
    }

    public void OnPaperPanelClick()
    {
        if (_playerChooseSetup) return;
        _playerChoose = 2;
        SelectHoverEffect(paperEffect);
        MakeChoice();
    }

    private void MakeChoice()
    {
        if (_playerChooseSetup) return;

        notificationAlert.text = LocalizationManager.Instance.GetLocalizedValue("player-stone-panel-opponent");

        // The lock is set before the command is sent, so exactly one pick goes out per turn and a draw's reload unlocks it.
        _playerChooseSetup = true;
        Player.LocalPlayer.CmdSendPlayerChoice(_playerChoose);
    }

    public void ReloadChoose(int stoneTime)
    {
        notificationAlert.text = LocalizationManager.Instance.GetLocalizedValue("player-stone-panel-draw");
        _playerChooseSetup = false;
        _playerChoose = -1;
        ReloadHoverEffect();
        
        if (_trackLocalTimeCoroutine != null)
        {
            StopCoroutine(_trackLocalTimeCoroutine);
            _trackLocalTimeCoroutine = null;
        }
        _trackLocalTimeCoroutine = StartCoroutine(LocalTurnTimerRoutine(stoneTime));
    }

    public void SyncStone(int stoneTime, int choiceState)
    {
        // A choiceState of zero or more means this player has already picked, so the
        // opponent-waiting text is shown. Otherwise the panel title is shown.
        notificationAlert.text = choiceState >= 0 ? LocalizationManager.Instance.GetLocalizedValue("player-stone-panel-opponent") : LocalizationManager.Instance.GetLocalizedValue("player-stone-panel-title");

        if (choiceState >= 0)
        {
            _playerChooseSetup = true;
            // A choiceState of 3 or more still sets the lock, but no case matches, so the pick and
            // the effects stay as they were.
            switch (choiceState)
            {
                case 0:
                    _playerChoose = 0;
                    SelectHoverEffect(rockEffect);
                    break;

                case 1:
                    _playerChoose = 1;
                    SelectHoverEffect(scissorsEffect);
                    break;

                case 2:
                    _playerChoose = 2;
                    SelectHoverEffect(paperEffect);
                    break;
            }
        }
        else
        {
            _playerChooseSetup = false;
            _playerChoose = -1;
        }

        if (_trackLocalTimeCoroutine != null)
        {
            StopCoroutine(_trackLocalTimeCoroutine);
            _trackLocalTimeCoroutine = null;
        }
        _trackLocalTimeCoroutine = StartCoroutine(LocalTurnTimerRoutine(stoneTime));
    }

    private void SelectHoverEffect(GameObject panel)
    {
        var particleSystems = panel.GetComponentsInChildren<ParticleSystem>();
        foreach (var particleSystem in particleSystems)
        {
            particleSystem.Play();
        }
    }

    /// <summary>
    /// Clears particles under every object below "ComponentObjects", not just the panel last
    /// picked.
    /// </summary>
    private void ReloadHoverEffect()
    {
        var targetObject = GameObject.Find("ComponentObjects");
        var particleSystems = targetObject.GetComponentsInChildren<ParticleSystem>();
        foreach (var particleSystem in particleSystems)
        {
            particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particleSystem.Clear();
        }
    }
    
    /// <summary>
    /// With stoneTime 12, the counter shows 12 down to 1, one value per second. The timer sound
    /// plays after each of the last ten values. The loop exits without writing 0, and a stoneTime
    /// of 0 or less writes nothing.
    /// </summary>
    private IEnumerator LocalTurnTimerRoutine(int stoneTime)
    {
        var timeLeft = stoneTime;
        while (timeLeft > 0)
        {
            timerCounter.text = timeLeft.ToString();
            yield return new WaitForSeconds(1f);
            if (timeLeft <= 10)
            {
                PlayGameSound.Instance.GameEffect(SoundType.Timer);
            }
            timeLeft--;
        }
    }

    #endregion Events RegisterMethod
}
