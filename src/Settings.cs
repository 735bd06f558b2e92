/*
 * Builds and drives the options screen. On Start it fills the resolution, quality, FPS and
 * language dropdowns, restores saved choices from PlayerPrefs and subscribes handlers. Those
 * handlers write each change back to PlayerPrefs and apply it through Screen, QualitySettings,
 * Application.targetFrameRate or LocalizationManager. An auto-detect toggle picks quality and
 * frame rate from CPU core count and video memory, and a manual change to quality or FPS switches
 * auto-detect off again. Handlers are detached around values set in code, so loading or
 * auto-detecting does not count as a manual edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Settings : MonoBehaviour
{
    private GameObject _currentMenuPanel;

    public Toggle fullscreenToggle;
    public Toggle autoDetectToggle;
    public Toggle cardPreviewClick;
    public Toggle amberGamePushToggle;

    public TMPro.TMP_Dropdown resolutionDropdown;
    public TMPro.TMP_Dropdown languageDropdown;
    public TMPro.TMP_Dropdown qualityDropdown;
    public TMPro.TMP_Dropdown fpsDropdown;
    
    /// <summary>
    /// Filtered, de-duplicated and sorted copy of Screen.resolutions. The resolution dropdown's
    /// option index is an index into this array, so SetResolution and the saved
    /// ResolutionPreference depend on its order.
    /// </summary>
    private Resolution[] _resolutions;

    void Start()
    {
        resolutionDropdown.ClearOptions();
        
        // Keeps modes at least 800 wide and merges modes that differ only in refresh rate. It
        // sorts widest first, then tallest, so index 0 is the largest mode. Example: 1920x1080 at
        // 60 Hz and at 144 Hz become one entry.
        _resolutions = Screen.resolutions
            .Where(res => res.width >= 800) // Убираем маленькие разрешения
            .Distinct(new ResolutionComparer()) // Убираем дубликаты
            .OrderByDescending(res => res.width)
            .ThenByDescending(res => res.height)
            .ToArray();

        List<string> resolutionOptions = _resolutions.Select(res => $"{res.width}x{res.height}").ToList();
        resolutionDropdown.AddOptions(resolutionOptions);
        
        string[] qualityLevels = QualitySettings.names;
        qualityDropdown.ClearOptions();
        qualityDropdown.AddOptions(new List<string>(qualityLevels));
        qualityDropdown.onValueChanged.AddListener(ChangeQuality);
        
        // The toggle is set before its listener is attached, so restoring it does not re-save the
        // preference or rerun detection.
        bool autoDetectEnabled = PlayerPrefs.GetInt("AutoDetectSettings", 0) == 1;
        autoDetectToggle.isOn = autoDetectEnabled;
        autoDetectToggle.onValueChanged.AddListener(OnAutoDetectToggleChanged);

        // Auto-detection runs before the FPS dropdown is filled below. It writes FPSPreference,
        // which the following block then reads back into the rebuilt dropdown.
        if (autoDetectEnabled)
        {
            AutoDetectSettings();
        }
        
        fpsDropdown.ClearOptions();
        fpsDropdown.AddOptions(new List<string> { "30 FPS", "60 FPS", "120 FPS" });
        
        // Setting the value with the handler detached only moves the dropdown. It does not save
        // again or call DisableAutoDetect, which would otherwise switch auto-detect off at every
        // start.
        fpsDropdown.onValueChanged.RemoveListener(OnFPSChange); // Удаляем старый обработчик

        if (PlayerPrefs.HasKey("FPSPreference"))
        {
            fpsDropdown.value = PlayerPrefs.GetInt("FPSPreference");
        }
        else
        {
            fpsDropdown.value = 0; 
        }

        fpsDropdown.onValueChanged.AddListener(OnFPSChange); // Подключаем обработчик

        // Restored without notification, so the toggle's change event does not fire while loading.
        bool containsCardPreview = PlayerPrefs.GetInt("UseClickToZoom", 0) == 1;
        cardPreviewClick.SetIsOnWithoutNotify(containsCardPreview);

        // The index from FindBestResolutionIndex is used only when no ResolutionPreference is
        // saved.
        LoadSettings(FindBestResolutionIndex());

        SetupLanguageDropdown();
        
        // Amber Game Push notifications
        bool containsAmberGamePush = PlayerPrefs.GetInt("AmberGameNotifications", 1) == 1;
        // The preference defaults to on (1) when the key is absent. The listener is attached after
        // restoring, so loading does not write the preference.
        amberGamePushToggle.SetIsOnWithoutNotify(containsAmberGamePush);
        amberGamePushToggle.onValueChanged.AddListener(OnAmberGameToggleChanged);
    }

    /// <summary>
    /// Removes the listeners that were added in code, so these handlers are not left on the UI
    /// controls after this component is gone.
    /// </summary>
    private void OnDestroy()
    {
        resolutionDropdown.onValueChanged.RemoveListener(SetResolution);
        qualityDropdown.onValueChanged.RemoveListener(ChangeQuality);
        fpsDropdown.onValueChanged.RemoveListener(OnFPSChange);
        autoDetectToggle.onValueChanged.RemoveListener(OnAutoDetectToggleChanged);
        amberGamePushToggle.onValueChanged.RemoveListener(OnAmberGameToggleChanged);
    }

    private void OnAmberGameToggleChanged(bool isOn)
    {
        PlayerPrefs.SetInt("AmberGameNotifications", isOn ? 1 : 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Applies and stores the quality index chosen in the dropdown; LoadSettings also calls it
    /// directly.
    /// </summary>
    private void ChangeQuality(int qualityLevel)
    {
        QualitySettings.SetQualityLevel(qualityLevel);
        PlayerPrefs.SetInt("QualityLevel", qualityLevel);
        DisableAutoDetect(); // Если пользователь изменяет качество, выключаем авто
    }

    private void OnFPSChange(int index)
    {
        // The raw dropdown index is stored, not the frame rate; Start and AutoDetectSettings use
        // the same index mapping.
        PlayerPrefs.SetInt("FPSPreference", index);
    
        int selectedFPS;
        switch (index)
        {
            case 0: // Индекс "30 FPS"
                selectedFPS = 30;
                break;
            case 1: // Индекс "60 FPS"
                selectedFPS = 60;
                break;
            case 2: // Индекс "120 FPS"
                selectedFPS = 120;
                break;
            // Any index outside 0 to 2 falls back to 60 frames per second.
            default:
                selectedFPS = 60; // Значение по умолчанию
                break;
        }

        Application.targetFrameRate = selectedFPS;
    
        // A manual FPS choice overrides automatic detection.
        DisableAutoDetect();
    }

    void SetupLanguageDropdown()
    {
        // The order here fixes the dropdown indices. GetLanguageName must return exactly these
        // strings for IndexOf to find the saved language.
        List<string> languageOptions = new List<string> { "English", "Русский", "Deutsch", "Українська", "Español" };
        languageDropdown.ClearOptions();
        languageDropdown.AddOptions(languageOptions);

        string savedLanguage = LocalizationManager.Instance.GetLanguageKey();
        // GetLanguageName maps any unknown key to "English", so the lookup always finds an entry
        // in this list.
        int savedIndex = languageOptions.IndexOf(GetLanguageName(savedLanguage));
        languageDropdown.value = savedIndex;

        // The listener is attached after the value is set, so showing the saved language does not
        // call OnLanguageChanged.
        languageDropdown.onValueChanged.AddListener(OnLanguageChanged);
    }

    /// <summary>
    /// Converts a language key to its display name. This method and GetLanguageKey are inverses for
    /// the four listed keys, and anything else is treated as English.
    /// </summary>
    internal static string GetLanguageName(string languageKey)
    {
        switch (languageKey)
        {
            case "ru": return "Русский";
            case "de": return "Deutsch";
            case "ua": return "Українська";
            case "es": return "Español";
            default: return "English";
        }
    }

    internal static string GetLanguageKey(string languageName)
    {
        switch (languageName)
        {
            case "Русский": return "ru";
            case "Deutsch": return "de";
            case "Українська": return "ua";
            case "Español": return "es";
            default: return "en";
        }
    }

    void OnLanguageChanged(int index)
    {
        // Reads the option text and maps it back to a key, so the result follows the displayed
        // label rather than a fixed index.
        string selectedLanguage = GetLanguageKey(languageDropdown.options[index].text);
        
        // Records that the player changed the language from this screen, then LocalizationManager
        // switches it.
        PlayerPrefs.SetInt("localChangeLanguageCompleted", 1);
        PlayerPrefs.Save();

        LocalizationManager.Instance.SetLanguage(selectedLanguage);
    }

    /// <summary>
    /// Returns the last index whose mode is at least as wide and as tall as the current screen
    /// mode; with the array sorted largest first, that is the smallest such mode. Example:
    /// [2560x1440, 1920x1080, 1280x720] with a current 1920x1080 gives 1. If no mode is large
    /// enough, 0 (the largest) is returned.
    /// </summary>
    public int FindBestResolutionIndex()
    {
        int bestIndex = 0;

        for (int i = 0; i < _resolutions.Length; ++i)
        {
            if (_resolutions[i].width >= Screen.currentResolution.width &&
                _resolutions[i].height >= Screen.currentResolution.height)
            {
                bestIndex = i;
            }
        }
        return bestIndex;
    }

    public void SetResolution(int resolutionIndex)
    {
        // resolutionIndex must be a valid index into _resolutions, and the current fullscreen
        // state is kept.
        var resolution = _resolutions[resolutionIndex];
        Screen.SetResolution(resolution.width, resolution.height, Screen.fullScreen);
    }

    public void SetFullScreen()
    {
        // Assigns only when the toggle differs from the actual state, so an unchanged toggle does
        // not request a mode switch.
        if (fullscreenToggle.isOn != Screen.fullScreen)
        {
            Screen.fullScreen = fullscreenToggle.isOn;
        }
    }

    /// <summary>
    /// Saves the click-to-zoom choice and, if a DragManager exists in the scene, applies it at
    /// once. With none present, only the preference changes.
    /// </summary>
    public void SetCardPreviewOnClick()
    {
        bool isOn = cardPreviewClick.isOn;
        PlayerPrefs.SetInt("UseClickToZoom", isOn ? 1 : 0);
        PlayerPrefs.Save();

        // Обновляем настройки на ходу
        DragManager dragManager = FindObjectOfType<DragManager>();
        if (dragManager != null)
        {
            dragManager.UpdateZoomSetting(isOn);
        }
    }

    /// <summary>
    /// Forwards the slider value to SoundManager without storing it here.
    /// </summary>
    private void OnVolumeSliderSoundChange(float volume)
    {
        SoundManager.Instance.SetSliderVolumeSound(volume);
    }

    private void OnVolumeSliderFXChange(float volume)
    {
        SoundManager.Instance.SetSliderVolumeFX(volume);
    }

    /// <summary>
    /// Writes without calling PlayerPrefs.Save, so these values reach disk only when something
    /// later saves or the application quits.
    /// </summary>
    public void SaveSettings()
    {
        // The dropdown index is stored, so it keeps its meaning only while _resolutions is built
        // the same way on the next run.
        PlayerPrefs.SetInt("ResolutionPreference", resolutionDropdown.value);
        PlayerPrefs.SetInt("FullScreenPreference", Convert.ToInt32(Screen.fullScreen));  
        PlayerPrefs.SetString("LanguagePreference", LocalizationManager.Instance.GetLanguageKey());
    }

    private void LoadSettings(int currentResolutionIndex)
    {
        // A saved index takes priority over the detected best one.
        if (PlayerPrefs.HasKey("ResolutionPreference"))
            resolutionDropdown.value = PlayerPrefs.GetInt("ResolutionPreference");
        else
            resolutionDropdown.value = currentResolutionIndex;

        // Если есть сохраненное значение полноэкранного режима, используем его
        if (PlayerPrefs.HasKey("FullScreenPreference"))
        {
            // Stored as 0 or 1, and any non-zero value reads as fullscreen. SetIsOnWithoutNotify
            // keeps the toggle's change event from firing while restoring.
            bool isFullscreen = Convert.ToBoolean(PlayerPrefs.GetInt("FullScreenPreference"));
            fullscreenToggle.SetIsOnWithoutNotify(isFullscreen);
            Screen.fullScreen = isFullscreen;
        }
        else
        {
            // With nothing saved, the game starts fullscreen.
            fullscreenToggle.isOn = true;
            Screen.fullScreen = true;
        }

        // Runs only when auto-detect is off, because otherwise AutoDetectSettings has already
        // chosen the quality. With no saved level, index 3 is used.
        if (!autoDetectToggle.isOn)
        {
            int savedQualityIndex = PlayerPrefs.HasKey("QualityLevel") ? PlayerPrefs.GetInt("QualityLevel") : 3;
            qualityDropdown.value = savedQualityIndex;
            // Called directly as well, since assigning the dropdown value triggers ChangeQuality
            // only when the value changes. DisableAutoDetect inside it returns at once because
            // auto-detect is off here.
            ChangeQuality(savedQualityIndex);
        }
    }
    
    /// <summary>
    /// Turning auto-detect off only saves the flag, and the current quality and FPS stay as they
    /// are.
    /// </summary>
    private void OnAutoDetectToggleChanged(bool isEnabled)
    {
        PlayerPrefs.SetInt("AutoDetectSettings", isEnabled ? 1 : 0);
        PlayerPrefs.Save();
    
        if (isEnabled)
        {
            AutoDetectSettings();
        }
    }

    /// <summary>
    /// Chooses quality and FPS tiers, where a tier needs both enough video memory (MB) and enough
    /// cores. Example: 6144 MB and 8 cores fails the first test on memory and lands on the
    /// second-highest quality level at 60 FPS. Quality indices count down from the last entry of
    /// QualitySettings.names.
    /// </summary>
    private void AutoDetectSettings()
    {
        int cpuCores = SystemInfo.processorCount; // Количество ядер процессора
        int gpuMemory = SystemInfo.graphicsMemorySize; // Видеопамять в MB
        int selectedQualityIndex = 2; // Medium по умолчанию
        int selectedFPSIndex = 1; // 60 FPS по умолчанию

        // Оценка уровня графики
        if (gpuMemory >= 8000 && cpuCores >= 8)
        {
            selectedQualityIndex = QualitySettings.names.Length - 1; // Ultra
            selectedFPSIndex = 2; // 120 FPS
        }
        else if (gpuMemory >= 6000 && cpuCores >= 6)
        {
            selectedQualityIndex = QualitySettings.names.Length - 2; // High
            selectedFPSIndex = 1; // 60 FPS
        }
        else if (gpuMemory >= 4000 && cpuCores >= 4)
        {
            selectedQualityIndex = QualitySettings.names.Length - 3; // Medium
            selectedFPSIndex = 1; // 60 FPS
        }
        else if (gpuMemory >= 2000 && cpuCores >= 2)
        {
            selectedQualityIndex = QualitySettings.names.Length - 4; // Low
            selectedFPSIndex = 0; // 30 FPS
        }
        else
        {
            selectedQualityIndex = 0; // Very Low
            selectedFPSIndex = 0; // 30 FPS
        }

        // Both handlers are detached while the values are set, because ChangeQuality and
        // OnFPSChange call DisableAutoDetect and would switch auto-detect straight off.
        qualityDropdown.onValueChanged.RemoveListener(ChangeQuality);
        fpsDropdown.onValueChanged.RemoveListener(OnFPSChange);
        
        qualityDropdown.value = selectedQualityIndex;
        QualitySettings.SetQualityLevel(selectedQualityIndex);
        PlayerPrefs.SetInt("QualityLevel", selectedQualityIndex);
        
        fpsDropdown.value = selectedFPSIndex;
        int fpsValue;
        // Uses the same index-to-rate mapping as OnFPSChange.
        switch (selectedFPSIndex)
        {
            case 0: fpsValue = 30; break;
            case 1: fpsValue = 60; break;
            case 2: fpsValue = 120; break;
            default: fpsValue = 60; break;
        }
        Application.targetFrameRate = fpsValue;
        PlayerPrefs.SetInt("FPSPreference", selectedFPSIndex);
        
        // Включаем обработчики обратно
        qualityDropdown.onValueChanged.AddListener(ChangeQuality);
        fpsDropdown.onValueChanged.AddListener(OnFPSChange);
        
        PlayerPrefs.SetInt("AutoDetectSettings", 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Turns the auto-detect toggle off after a manual quality or FPS change, and returns early
    /// when it is already off.
    /// </summary>
    private void DisableAutoDetect()
    {
        if (!autoDetectToggle.isOn)
            return;

        // The listener is removed and SetIsOnWithoutNotify is used, so unchecking the toggle does
        // not reach OnAutoDetectToggleChanged.
        autoDetectToggle.onValueChanged.RemoveListener(OnAutoDetectToggleChanged);
        autoDetectToggle.SetIsOnWithoutNotify(false);
        autoDetectToggle.onValueChanged.AddListener(OnAutoDetectToggleChanged);

        PlayerPrefs.SetInt("AutoDetectSettings", 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Treats two modes as equal when width and height match, ignoring refresh rate. The hash
    /// combines only those two fields, so it agrees with Equals.
    /// </summary>
    private class ResolutionComparer : IEqualityComparer<Resolution>
    {
        public bool Equals(Resolution x, Resolution y)
        {
            return x.width == y.width && x.height == y.height;
        }

        public int GetHashCode(Resolution obj)
        {
            return obj.width.GetHashCode() ^ obj.height.GetHashCode();
        }
    }
}
