/*
 * A persistent audio singleton with one AudioSource for background music and one for effects.
 * Music comes from the list passed to SetAudioClips: Update starts a random track whenever nothing
 * is playing, drawing from a pool without repeats until the pool is used up, then refilling it.
 * Volumes and mute flags are kept in PlayerPrefs and read again on every query, so slider
 * positions and mute state survive restarts. StopMusic clears the pool, so music stays off until
 * SetAudioClips is called again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;


    private AudioSource _musicSource;
    private AudioSource _fxSource;
    
    private float _currentVolumeSound = 1f;
    private float _currentVolumeFX = 1f;


    private List<AudioClip> _audioClips;
    private List<AudioClip> _randomAudioList;

    private void Awake()
    {
        // The first instance survives scene loads, and later copies are destroyed.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }

        // An AudioSource already on the object is reused for music. Only a newly added one gets
        // the saved volume here, while Start applies the mute state to both sources.
        _musicSource = GetComponent<AudioSource>();

        if (_musicSource == null)
        {
            _musicSource = gameObject.AddComponent<AudioSource>();
            _musicSource.volume = Mathf.Clamp01(GetCurrentVolumeSound());
        }
        
        // The effects source is always added as a new component, so it stays separate from the
        // music source even when one already existed.
        _fxSource = gameObject.AddComponent<AudioSource>();
        _fxSource.volume = Mathf.Clamp01(GetCurrentVolumeFX());
    }

    private void Start()
    {
        GetCurrentSoundMuteState();
        GetCurrentFXMuteState();
    }

    private void Update()
    {
        // Проверяем, завершен ли текущий трек
        if (!_musicSource.isPlaying)
        {
            // This also runs after StopMusic or before any clips are set, but PlaySoundTrack
            // returns at once while the pool is null or empty.
            PlaySoundTrack();
        }
    }
    
    public void StopMusic()
    {
        if (_musicSource.isPlaying)
        {
            _musicSource.Stop();
        }
        _randomAudioList = null; // Update не запускает новый трек до SetAudioClips
    }

    public void SetAudioClips(List<AudioClip> clips)
    {
        _audioClips = clips;
        _randomAudioList = new List<AudioClip>(_audioClips);
    }

    private void PlaySoundTrack()
    {
        if (_randomAudioList == null || _randomAudioList.Count <= 0)
        {
            return;
        }

        // Example: with clips A, B and C, the pool shrinks to two and then one. On the third pick
        // it reaches zero and is refilled with all three, so each clip plays once per cycle,
        // though the last clip of one cycle can be picked first in the next.
        var randomIndex = Random.Range(0, _randomAudioList.Count);
        var selectedClip = _randomAudioList[randomIndex];
        _randomAudioList.RemoveAt(randomIndex);

        StartCoroutine(FadeInMusic(selectedClip, 1f));

        // Если список пуст, заполняем его заново для следующего цикла воспроизведения
        if (_randomAudioList.Count == 0)
        {
            _randomAudioList.AddRange(_audioClips);
        }
    }

    // Корутина для плавного воспроизведения музыки
    private IEnumerator FadeInMusic(AudioClip clip, float fadeInDuration)
    {
        var currentTime = 0f;
        _musicSource.volume = 0f; // Начинаем с нулевой громкости
        _musicSource.clip = clip;
        _musicSource.Play();

        while (currentTime < fadeInDuration)
        {
            currentTime += Time.deltaTime;
            // While not muted, the volume rises linearly from 0 to the saved volume. For example,
            // 0.5 s into a 1 s fade with a saved volume of 0.8 gives 0.4. When muted, the mute
            // check leaves the volume at 0.
            if (!GetCurrentSoundMuteState()) _musicSource.volume = Mathf.Lerp(0f, GetCurrentVolumeSound(), currentTime / fadeInDuration);
            yield return null;
        }

        // The loop can finish short of the target, so this final call sets the exact saved volume,
        // or 0 if muted.
        GetCurrentSoundMuteState();
    }

    public void SetSliderVolumeSound(float volume)
    {
        if (_musicSource == null)
        {
            return;
        }
        
       
        // Moving the slider also clears the mute flag, so a muted player unmutes by dragging it.
        // The raw value is stored, but the source receives it clamped to the 0–1 range.
        _musicSource.volume = Mathf.Clamp01(volume);
        
        PlayerPrefs.SetFloat("VolumeSound", volume);
        PlayerPrefs.SetInt("IsVolumeSoundMute", 0);
    }
    
    public float GetCurrentVolumeSound()
    {
        // Reads PlayerPrefs every time, defaulting to full volume 1 when nothing is saved. The
        // field only holds the last value read.
        _currentVolumeSound = PlayerPrefs.GetFloat("VolumeSound", 1f);
        return _currentVolumeSound;
    }
    
    private bool GetCurrentSoundMuteState()
    {
        var isMute = PlayerPrefs.GetInt("IsVolumeSoundMute", 0);
        
        // Besides returning the flag, this method applies it to the music source, which is why
        // Start and the fade call it for that side effect.
        _musicSource.volume = isMute == 1 ? 0f : GetCurrentVolumeSound();
        
        return isMute == 1;
    }
    
    // FX
    public void SetFXSound(AudioClip clip)
    {
        // PlayOneShot lets effects overlap on one source. A null clip or a missing source is
        // ignored.
        if (_fxSource == null || clip == null)
        {
            return;
        }
        
        _fxSource.PlayOneShot(clip);
    }
    
    public void SetSliderVolumeFX(float volume)
    {
        if (_fxSource == null)
        {
            return;
        }
        
       
        _fxSource.volume = Mathf.Clamp01(volume);
        
        PlayerPrefs.SetFloat("VolumeFX", volume);
        PlayerPrefs.SetInt("IsFXMute", 0);
    }
    
    public float GetCurrentVolumeFX()
    {
        _currentVolumeFX = PlayerPrefs.GetFloat("VolumeFX", 1f);
        return _currentVolumeFX;
    }
    
    /// <summary>
    /// Works the same way as the music mute check, but for the effects source, using the IsFXMute
    /// and VolumeFX keys.
    /// </summary>
    private bool GetCurrentFXMuteState()
    {
        var isMute = PlayerPrefs.GetInt("IsFXMute", 0);
        
        _fxSource.volume = isMute == 1 ? 0f : GetCurrentVolumeFX();
        
        return isMute == 1;
    }
}
