/*
 * Plays game sound effects through the shared SoundManager. GameEffect maps each SoundType to one
 * of ten clips assigned in the inspector and passes it to SoundManager.SetFXSound; a clip that was
 * never assigned is skipped silently. SoundById loads a clip for a given card from
 * DeckAudioService asynchronously and plays it when loading finishes. Instance is set in Start, so
 * code that runs during another object's Awake can find it still null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class PlayGameSound : MonoBehaviour
{
    private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _sfxCache = new Dictionary<string, AsyncOperationHandle<AudioClip>>();
    
    public static PlayGameSound Instance;
    
    [SerializeField] private AudioClip discardSound;
    [SerializeField] private AudioClip shuffleSound;
    [SerializeField] private AudioClip delayCard;
    [SerializeField] private AudioClip delayOneCard;
    [SerializeField] private AudioClip turnSound;
    [SerializeField] private AudioClip timerSound;
    [SerializeField] private AudioClip errorAction;
    [SerializeField] private AudioClip spectatorAction;
    [SerializeField] private AudioClip smileAction;
    [SerializeField] private AudioClip achievementPopup;

    private void Start()
    {
        // Each new instance overwrites the previous one, because there is no duplicate check.
        Instance = this;
    }

    public void GameEffect(SoundType sound)
    {
        // A SoundType value with no case here plays nothing.
        switch (sound)
        {
            case SoundType.Discard:
                DiscardSound();
                break;
            case SoundType.Delay:
                DelaySound();
                break;
            case SoundType.Shuffle:
                ShuffleSound();
                break;
            case SoundType.DelayOne:
                DelayOneSound();
                break;
            case SoundType.Turn:
                TurnSound();
                break;
            case SoundType.Spectator:
                SpectatorSound();
                break;
            case SoundType.Smile:
                SmileSound();
                break;
            case SoundType.Timer:
                TimerSound();
                break;
            case SoundType.ErrorAction:
                ErrorActionSound();
                break;
            case SoundType.AchievementPopup:
                AchievementPopupSound();
                break;
        }
    }
    
    /// <summary>
    /// Each per-sound method follows the same pattern: it returns early when its clip is
    /// unassigned, and otherwise plays the clip as a one-shot on the effects source, so overlapping
    /// effects do not cut each other off.
    /// </summary>
    private void DiscardSound()
    {
        if (discardSound == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(discardSound);
    }
    
    private void TimerSound()
    {
        if (timerSound == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(timerSound);
    }
    
    private void ShuffleSound()
    {
        if (shuffleSound == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(shuffleSound);
    }
    
    private void DelaySound()
    {
        if (delayCard == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(delayCard);
    }
    
    private void TurnSound()
    {
        if (turnSound == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(turnSound);
    }
    
    private void SpectatorSound()
    {
        if (spectatorAction == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(spectatorAction);
    }
    
    private void SmileSound()
    {
        if (smileAction == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(smileAction);
    }
    
    private void DelayOneSound()
    {
        if (delayOneCard == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(delayOneCard);
    }
    
    private void ErrorActionSound()
    {
        if (errorAction == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(errorAction);
    }

    private void AchievementPopupSound()
    {
        if (achievementPopup == null)
        {
            return;
        }

        SoundManager.Instance.SetFXSound(achievementPopup);
    }

    /// <summary>
    /// Because this is async void, callers can neither await it nor catch its failures, and the
    /// clip plays whenever loading completes, which may be after the event that triggered it.
    /// </summary>
    public async void SoundById(string cardId)
    {
        var clip = await DeckAudioService.Instance.GetClipAsync(cardId);
        // Nothing plays if the lookup returns null. The Unity object check also treats a destroyed
        // SoundManager as missing.
        if (clip != null && SoundManager.Instance)
            SoundManager.Instance.SetFXSound(clip);
    }
}
