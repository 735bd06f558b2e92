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
        Instance = this;
    }

    public void GameEffect(SoundType sound)
    {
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
                DelayTurnSound();
                break;
            case SoundType.Spectator:
                DelaySpectatorSound();
                break;
            case SoundType.Smile:
                DelaySmileSound();
                break;
            case SoundType.Timer:
                DelayTimeSound();
                break;
            case SoundType.ErrorAction:
                DelayErrorAction();
                break;
            case SoundType.AchievementPopup:
                DelayAchievementPopupAction();
                break;
        }
    }
    
    private void DiscardSound()
    {
        if (discardSound == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(discardSound);
    }
    
    private void DelayTimeSound()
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
    
    private void DelayTurnSound()
    {
        if (turnSound == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(turnSound);
    }
    
    private void DelaySpectatorSound()
    {
        if (spectatorAction == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(spectatorAction);
    }
    
    private void DelaySmileSound()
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
    
    private void DelayErrorAction()
    {
        if (errorAction == null)
        {
            return;
        }
        SoundManager.Instance.SetFXSound(errorAction);
    }

    private void DelayAchievementPopupAction()
    {
        if (achievementPopup == null)
        {
            return;
        }

        SoundManager.Instance.SetFXSound(achievementPopup);
    }

    public async void SoundById(string cardId)
    {
        var clip = await DeckAudioService.Instance.GetClipAsync(cardId);
        if (clip != null && SoundManager.Instance)
            SoundManager.Instance.SetFXSound(clip);
    }
}
