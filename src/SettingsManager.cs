/*
 * Runs a settings window with four tab panels and save-or-cancel behaviour. Awake builds the panel
 * map, shows General with a DOTween fade-and-scale, wires click flashes on the action buttons and
 * snapshots current PlayerPrefs values. Start shows or hides the surrender, exit and additional
 * buttons from the local player's match state and the active scene. SaveSettings copies the values
 * shown by GeneralSettings, AudioSettings and VideoSettings into PlayerPrefs and destroys the
 * window. CancelSettings, or destruction without a save, pushes the snapshot back into those
 * controls and restores the language, at most once.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Thirdweb.Examples.Scripts.UI.Menu.Settings;
using TMPro;
using Thirdweb.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using AudioSettings = Thirdweb.Examples.Scripts.UI.Menu.Settings.AudioSettings;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public class SettingsManager : MonoBehaviour
{
    [Header("Panels")]
    public GameObject generalPanel;
    public GameObject audioPanel;
    public GameObject videoPanel;
    public GameObject additionalPanel;

    /// <summary>
    /// Each tab button is matched to its panel by GameObject name: the panel key followed by
    /// "Button".
    /// </summary>
    public List<Button> tabButtons;

    public GameObject exitWalletButtonObject;
    public GameObject exitGameButtonObject;
    public GameObject deleteAccountButtonObject;
    public GameObject surrenderButtonObject;

    public GameObject additionalButtonObject;

    [Header("Single‑shot Action Buttons")]
    public List<Button> actionButtons; // prefab action buttons for all Panels
    
    [Header("Panels Scripts")]
    public GeneralSettings generalSettings;
    public AudioSettings audioSettings;
    public VideoSettings videoSettings;
    
    /// <summary>
    /// The keys are the strings that ShowPanel accepts.
    /// </summary>
    private Dictionary<string, GameObject> _panels;
    private GameObject _currentPanel;
    private Tween _currentTween;
    /// <summary>
    /// Set by SaveSettings or CancelSettings, so a second click during closing does nothing.
    /// </summary>
    private bool _isClosing;
    
    /// <summary>
    /// Guards ApplyRollback, so CancelSettings followed by OnDestroy restores the values only once.
    /// </summary>
    private bool _rolledBack;
    /// <summary>
    /// Indicates that the player explicitly saved their settings.
    /// If true, rollback of settings (on destroy) should be skipped.
    /// </summary>
    private bool _settingsSaved;

    /// <summary>
    /// Snapshot taken in Awake, which ApplyRollback writes back into the controls.
    /// </summary>
    private int initialFullscreen, initialClickToZoom, initialAmberPush;
    private float initialSoundVolume, initialFxVolume;
    private int initialResolution;
    private string initialLanguage;
    private int initialQuality, initialFPS, initialAutoDetect;

    public TextMeshProUGUI version;
    
    private void Awake()
    {
        version.text = Application.version;

        _panels = new Dictionary<string, GameObject>
        {
            { "General", generalPanel },
            { "Audio", audioPanel },
            { "Video", videoPanel },
            { "Additional", additionalPanel }
        };
        
        // Every panel starts hidden and gets a CanvasGroup, so ShowPanel can fade it.
        foreach (var panel in _panels.Values)
        {
            panel.SetActive(false);
            EnsureCanvasGroup(panel);
        }

        // _currentPanel is still null here, so General is always shown and animated in.
        ShowPanel("General");

        foreach (var btn in actionButtons)
        {
            if (btn != null)
            {
                // Each iteration's btn is captured separately, so each listener flashes its own
                // button.
                btn.onClick.AddListener(() => FlashButtonFeedback(btn));
            }
        }
        
        // Taken in Awake, before the player can touch any control, so the snapshot reflects the
        // state when the window opens.
        CaptureInitialSettings();

        // The exit-wallet and delete-account buttons are only switched on here, never off.
        if (ThirdwebManager.Instance.GetActiveWallet() != null)
        {
            exitWalletButtonObject.SetActive(true);
        }

        if (ProfileService.GetCachedProfile() != null)
        {
            deleteAccountButtonObject.SetActive(true);
        }
    }
    
    private void Start()
    {
        string currentSceneName = SceneManager.GetActiveScene().name;

        // With no current match, only the surrender button is hidden, and the exit-game button
        // keeps its state from the scene.
        if (Player.LocalPlayer.currentMatch == null)
        {
            surrenderButtonObject.SetActive(false);
        }
        else
        {
            // Surrender replaces exit only in the listed match scenes while the match is running
            // and not finished.
            if ((currentSceneName == "Game" || currentSceneName == "CryptoGame" || currentSceneName == "FreeGame"
                                            || currentSceneName == "AgentGame" || currentSceneName == "WinterGame") 
                && 
                Player.LocalPlayer.currentMatch.inMatch && !Player.LocalPlayer.currentMatch.matchFinished)
            {
                surrenderButtonObject.SetActive(true);
                exitGameButtonObject.SetActive(false);
            }
            else
            {
                surrenderButtonObject.SetActive(false);
                exitGameButtonObject.SetActive(true);
            }
        }

        // The additional tab button stays visible only in the Lobby with no match.
        if (!(currentSceneName == "Lobby" && Player.LocalPlayer.currentMatch == null))
        {
            additionalButtonObject.SetActive(false);
        }
    }

    /// <summary>
    /// Tweens are ended first. Then, unless the player saved, the snapshot is restored, which also
    /// covers the window being destroyed by something other than its own buttons.
    /// </summary>
    private void OnDestroy()
    {
        KillAllTweens();
        
        // Если игрок не сохранял настройки, откат изменений
        if (!_settingsSaved)
        {
            ApplyRollback();
        }
    }

    public void ShowPanel(string panelName)
    {
        // Unknown names and the panel already shown are ignored.
        if (!_panels.ContainsKey(panelName))
            return;

        GameObject nextPanel = _panels[panelName];
        if (_currentPanel == nextPanel)
            return;

        // Running tweens are completed before the switch, so none keeps animating a hidden panel.
        KillAllTweens();

        if (_currentPanel != null)
        {
            var oldCG = _currentPanel.GetComponent<CanvasGroup>();
            if (oldCG) oldCG.alpha = 0f;
            // The outgoing panel is hidden at once, without an exit animation, and left at alpha 0
            // and scale 0.9.
            _currentPanel.transform.localScale = Vector3.one * 0.9f;
            _currentPanel.SetActive(false);
            _currentPanel = null;
        }

        var nextCG = nextPanel.GetComponent<CanvasGroup>();
        nextPanel.SetActive(true);
        if (nextCG) nextCG.alpha = 0f;
        // The incoming panel starts transparent at scale 1.1. Over 0.3 s it fades to full alpha
        // while shrinking to scale 1 with an OutBack overshoot.
        nextPanel.transform.localScale = Vector3.one * 1.1f;

        var sequence = DOTween.Sequence();
        if (nextCG)
        {
            sequence.Join(nextCG.DOFade(1f, 0.3f));
        }
        sequence.Join(nextPanel.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack))
            .SetLink(nextPanel);

        _currentTween = sequence;
        _currentPanel = nextPanel;

        UpdateTabButtonColors(panelName);
    }

    private void EnsureCanvasGroup(GameObject panel)
    {
        if (panel.GetComponent<CanvasGroup>() == null)
        {
            panel.AddComponent<CanvasGroup>();
        }
    }
    
    private void UpdateTabButtonColors(string activePanelName)
    {
        foreach (var b in tabButtons)
        {
            // Example: ShowPanel("Audio") turns only the button named "AudioButton" yellow and
            // greys the rest. Buttons without an Image are skipped, and so is their glow.
            bool isActive = (b.name == activePanelName + "Button");
            Image image = b.GetComponent<Image>();
            if (image != null)
            {
                image.color = isActive
                    ? new Color32(255, 255, 0, 255)
                    : new Color32(152, 152, 152, 255);
                
                Transform glowTf = b.transform.Find("GloverEffect");
                if (glowTf != null)
                {
                    glowTf.gameObject.SetActive(isActive);
                }
            }
        }
    }
    
    /// <summary>
    /// this is the method called when the player clicks the SAVE button.
    /// it stores the settings and destroys the SettingsPanel.
    /// </summary>
    public void SaveSettings()
    {
        // Ignores repeat calls, including those made after Cancel has started closing.
        if (_isClosing) return;
        _isClosing = true;
        KillAllTweens();

        // Отмечаем, что пользователь сохранил настройки
        _settingsSaved = true;

        // Values come from the panel controls, not from the live screen or quality state, and
        // volumes are stored as raw slider values.
        PlayerPrefs.SetString("LanguagePreference", LocalizationManager.Instance.GetLanguageKey());
        PlayerPrefs.SetInt("FullScreenPreference", generalSettings.fullscreenToggle.isOn ? 1 : 0);
        PlayerPrefs.SetInt("UseClickToZoom", generalSettings.cardPreviewClick.isOn ? 1 : 0);
        // Applies click-to-zoom at once to a DragManager, if one exists.
        SetCardPreviewOnClick(generalSettings.cardPreviewClick.isOn);
        PlayerPrefs.SetInt("AmberGameNotifications", generalSettings.amberGamePushToggle.isOn ? 1 : 0);
        PlayerPrefs.SetFloat("VolumeSound", audioSettings.sliderSound.value);
        PlayerPrefs.SetFloat("VolumeFX", audioSettings.sliderFx.value);
        // Dropdown indices are stored, not resolutions or frame rates.
        PlayerPrefs.SetInt("ResolutionPreference", videoSettings.resolutionDropdown.value);
        
        PlayerPrefs.SetInt("QualityLevel", videoSettings.qualityDropdown.value);
        PlayerPrefs.SetInt("FPSPreference", videoSettings.fpsDropdown.value);
        PlayerPrefs.SetInt("AutoDetectSettings", videoSettings.autoDetectToggle.isOn ? 1 : 0);
        PlayerPrefs.Save();
        
        // _settingsSaved is already true, so OnDestroy skips the rollback.
        Destroy(gameObject);
    }
    
    private void CaptureInitialSettings()
    {
        // Defaults used when a key is absent: fullscreen on, click-to-zoom off, notifications on,
        // both volumes 1, resolution index 0, quality 3, FPS index 1, auto-detect off.
        initialFullscreen = PlayerPrefs.GetInt("FullScreenPreference", 1);
        initialClickToZoom = PlayerPrefs.GetInt("UseClickToZoom", 0);
        initialAmberPush = PlayerPrefs.GetInt("AmberGameNotifications", 1);
        initialSoundVolume = PlayerPrefs.GetFloat("VolumeSound", 1f);
        initialFxVolume = PlayerPrefs.GetFloat("VolumeFX", 1f);
        initialResolution = PlayerPrefs.GetInt("ResolutionPreference", 0);
        // The language comes from LocalizationManager rather than PlayerPrefs.
        initialLanguage = LocalizationManager.Instance.GetLanguageKey();
        initialQuality = PlayerPrefs.GetInt("QualityLevel", 3);
        initialFPS = PlayerPrefs.GetInt("FPSPreference", 1);
        initialAutoDetect = PlayerPrefs.GetInt("AutoDetectSettings", 0);
    }

    public void CancelSettings()
    {
        if (_isClosing) return;
        _isClosing = true;
        KillAllTweens();

        // Сбрасываем изменения (cancel)
        ApplyRollback();

        // Destroying after the rollback means OnDestroy calls ApplyRollback again, which then
        // returns early on _rolledBack.
        Destroy(gameObject);
    }

    private void FlashButtonFeedback(Button btn)
    {
        if (btn == null) return;
        
        var btnImage = btn.image;
        if (btnImage == null) return;
        btnImage.DOKill(true); // a flash still running ends first, so its colour is not taken as the original
        
        Transform glowTf = btn.transform.Find("GloverEffect");
        if (glowTf != null) glowTf.gameObject.SetActive(true);

        Color oldColor = btnImage.color;
        Color yellow = new Color32(255, 255, 0, 255);

        // The colour switches to yellow instantly, holds for 0.1 s, then switches back. The
        // sequence is targeted at the image, so DOKill on the image, here or in KillAllTweens,
        // completes it.
        Sequence seq = DOTween.Sequence()
            .SetTarget(btnImage)
            .Append(btnImage.DOColor(yellow, 0f))
            .AppendInterval(0.1f)
            .Append(btnImage.DOColor(oldColor, 0f));

        // The glow child is hidden only when the sequence completes.
        seq.OnComplete(() =>
        {
            if (glowTf != null) glowTf.gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// Opens the privacy policy page in the system browser.
    /// </summary>
    public void OpenPrivacyPolicy()
    {
        Application.OpenURL("https://game-studio.example/privacy");
    }

    /// <summary>
    /// Deletes the account, then closes through CancelSettings, so pending changes are rolled back.
    /// </summary>
    public void OnDeleteAccountClick()
    {
        LoginWalletManager.Instance.DeleteAccount();
        CancelSettings();
    }

    public void OnExitFromAccountClick()
    {
        LoginWalletManager.Instance.Logout();
        CancelSettings();
    }
    
    public void OnExitFromGameClick()
    {
        Application.Quit();
    }

    /// <summary>
    /// Surrenders, then closes through CancelSettings, which rolls back unsaved changes.
    /// </summary>
    public void Surrender()
    {
        Player.LocalPlayer.SurrenderTheMatch();
        CancelSettings();
    }
    
    /// <summary>
    /// Applies the setting only when a DragManager instance exists.
    /// </summary>
    private void SetCardPreviewOnClick(bool isEnabled)
    {
        DragManager.Instance?.UpdateZoomSetting(isEnabled);
    }

    /// <summary>
    /// DOKill(true) completes tweens instead of stopping them midway, so panels and buttons end at
    /// their target alpha, scale and colour. Null entries are skipped for objects already
    /// destroyed.
    /// </summary>
    private void KillAllTweens()
    {
        _currentTween?.Kill();
        
        foreach (var panel in _panels.Values)
        {
            if (panel == null) continue;
            
            var panelCanvasGroup = panel.GetComponent<CanvasGroup>();
            if (panelCanvasGroup) panelCanvasGroup.DOKill(true);
            panel.transform.DOKill(true);
        }

        foreach (var btn in actionButtons)
        {
            if (btn == null) continue;
            
            var btnImage = btn.image;
            btnImage?.DOKill(true);
            btn.transform.DOKill(true);
        }
    }

    /// <summary>
    /// Assigning isOn and value raises each control's change event when the value differs, so any
    /// listeners on those controls run with the restored values. The language is set directly.
    /// </summary>
    private void ApplyRollback()
    {
        if (_rolledBack) return;
        _rolledBack = true;

        generalSettings.fullscreenToggle.isOn = (initialFullscreen == 1);
        generalSettings.cardPreviewClick.isOn = (initialClickToZoom == 1);
        generalSettings.amberGamePushToggle.isOn = (initialAmberPush == 1);
        audioSettings.sliderSound.value = initialSoundVolume;
        audioSettings.sliderFx.value = initialFxVolume;

        videoSettings.resolutionDropdown.value = initialResolution;

        videoSettings.qualityDropdown.value = initialQuality;
        videoSettings.fpsDropdown.value = initialFPS;
        videoSettings.autoDetectToggle.isOn = (initialAutoDetect == 1);

        LocalizationManager.Instance.SetLanguage(initialLanguage);
    }
}
