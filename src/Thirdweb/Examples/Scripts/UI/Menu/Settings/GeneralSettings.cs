/*
 * Binds the General tab's controls to saved PlayerPrefs values and to the localization service.
 * Awake sets each toggle from its stored preference without raising its change event, then hooks
 * only the fullscreen toggle. The language dropdown is filled from a fixed list and set to the
 * current language before its listener is added, so the initial selection does not count as a
 * change. OnDestroy removes both listeners it added.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thirdweb.Examples.Scripts.UI.Menu.Settings
{
    /// <summary>
    /// The General tab of the settings panel. Fullscreen and language apply at once as a preview;
    /// SettingsManager saves all of the tab on SAVE (and applies click-to-zoom then) or rolls it back.
    /// </summary>
    public class GeneralSettings : MonoBehaviour
    {
        public Toggle fullscreenToggle;
        public Toggle cardPreviewClick;
        public Toggle amberGamePushToggle;
        public TMP_Dropdown languageDropdown;

        /// <summary>
        /// List order is the dropdown index: OnLanguageChanged maps an index back to a name here,
        /// e.g. index 2 is Deutsch.
        /// </summary>
        private readonly List<string> _languageOptions = new List<string> { "English", "Русский", "Deutsch", "Українська", "Español" };

        private void Awake()
        {
            // Missing preferences default to fullscreen on, click-to-zoom off and notifications
            // on.
            fullscreenToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("FullScreenPreference", 1) == 1);
            fullscreenToggle.onValueChanged.AddListener(SetFullScreen);

            cardPreviewClick.SetIsOnWithoutNotify(PlayerPrefs.GetInt("UseClickToZoom", 0) == 1);
            amberGamePushToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt("AmberGameNotifications", 1) == 1);

            SetupLanguageDropdown();
        }

        private void OnDestroy()
        {
            fullscreenToggle.onValueChanged.RemoveListener(SetFullScreen);
            languageDropdown.onValueChanged.RemoveListener(OnLanguageChanged);
        }

        private void SetupLanguageDropdown()
        {
            languageDropdown.ClearOptions();
            languageDropdown.AddOptions(_languageOptions);

            string savedLanguage = LocalizationManager.Instance.GetLanguageKey();
            languageDropdown.value = _languageOptions.IndexOf(global::Settings.GetLanguageName(savedLanguage));
            languageDropdown.onValueChanged.AddListener(OnLanguageChanged);
        }

        private void SetFullScreen(bool isOn)
        {
            if (isOn != Screen.fullScreen)
            {
                Screen.fullScreen = isOn;
            }
        }

        private void OnLanguageChanged(int index)
        {
            // Records that the player picked a language here, and saves that before the language
            // is switched.
            PlayerPrefs.SetInt("localChangeLanguageCompleted", 1);
            PlayerPrefs.Save();

            LocalizationManager.Instance.SetLanguage(global::Settings.GetLanguageKey(_languageOptions[index]));
        }
    }
}
