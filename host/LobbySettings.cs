// The settings: in the Lobby the "PanelUI" root where MenuButton (Esc, or the menu button) opens the settings panel,
// the panel prefab (SettingsManager with its General/Audio/Video/Additional tabs, their controls wired to the tab
// scripts as the prefab does); in Bootstrap the start-time managers (FPS, quality, the saved resolution and full
// screen through Settings/InitialSettings) and MusicSceneManager with the music of each scene.
using System.Collections.Generic;
using Thirdweb.Examples.Scripts.UI.Menu.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using AudioSettings = Thirdweb.Examples.Scripts.UI.Menu.Settings.AudioSettings;

namespace Host
{
    public static class LobbySettings
    {
        static GameObject panel;

        /// <summary>The Lobby's (and the Game scene's) panel root and menu button.</summary>
        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Bootstrap.Root("PanelUI", roots).AddComponent<Canvas>();
            Prefabs.Wire(Bootstrap.Root("MenuButton", roots).AddComponent<MenuButton>(), "menuPanelPrefab", Panel());
        }

        /// <summary>Bootstrap's settings object (what the game applies at start) and the music of each scene.</summary>
        public static void Start(List<GameObject> roots)
        {
            var root = Bootstrap.Root("Settings", roots);
            root.AddComponent<FPSManager>();
            root.AddComponent<QualityManager>();
            var settings = root.AddComponent<Settings>();
            settings.resolutionDropdown.onValueChanged.AddListener(settings.SetResolution);
            root.AddComponent<InitialSettings>();
            var music = ScriptableObject.CreateInstance<SceneMusicSet>();
            foreach (var scene in new[] { "Lobby", "Game", "GameSpectator", "Tutorial" })
                music.entries.Add(new SceneMusicSet.SceneMusicEntry
                {
                    sceneName = scene,
                    clips = new List<AssetReferenceT<AudioClip>> { new AssetReferenceT<AudioClip>($"Music/{scene}1"), new AssetReferenceT<AudioClip>($"Music/{scene}2") }
                });
            Prefabs.Wire(Bootstrap.Root("MusicSceneManager", roots).AddComponent<MusicSceneManager>(), "sceneMusicSet", music);
        }

        /// <summary>The settings panel prefab: a button per tab, SAVE, Cancel and X (a close without saving: Cancel's), the
        /// account and match buttons, each wired to its SettingsManager method; the tab scripts sit on the panel itself
        /// (awake with it, so SAVE writes every tab's values), their controls on the tabs.</summary>
        public static GameObject Panel()
        {
            if (panel != null) return panel;
            panel = Prefabs.Template("SettingsPanel");
            panel.AddComponent<CanvasGroup>();
            var manager = panel.AddComponent<SettingsManager>();

            var tab = Tab(manager, "General", "generalPanel");
            var general = panel.AddComponent<GeneralSettings>();
            Control<Toggle>(general, tab, "fullscreenToggle", "Fullscreen");
            Control<Toggle>(general, tab, "cardPreviewClick", "Click to zoom");
            Control<Toggle>(general, tab, "amberGamePushToggle", "Game notifications");
            Control<TMP_Dropdown>(general, tab, "languageDropdown", "Language");
            Prefabs.Wire(manager, "generalSettings", general);

            tab = Tab(manager, "Audio", "audioPanel");
            var audio = panel.AddComponent<AudioSettings>();
            Control<Slider>(audio, tab, "sliderSound", "Music");
            Control<Slider>(audio, tab, "sliderFx", "Effects");
            Prefabs.Wire(manager, "audioSettings", audio);

            tab = Tab(manager, "Video", "videoPanel");
            var video = panel.AddComponent<VideoSettings>();
            Control<TMP_Dropdown>(video, tab, "resolutionDropdown", "Resolution");
            Control<TMP_Dropdown>(video, tab, "qualityDropdown", "Quality");
            Control<TMP_Dropdown>(video, tab, "fpsDropdown", "FPS");
            Control<Toggle>(video, tab, "autoDetectToggle", "Auto-detect");
            Prefabs.Wire(video, "resolutionHeaderText", Prefabs.Text(tab.transform, "ResolutionHeader", "Resolution").gameObject);
            Prefabs.Wire(manager, "videoSettings", video);

            var additional = Tab(manager, "Additional", "additionalPanel");
            Prefabs.Wire(manager, "additionalButtonObject", Button(panel, "AdditionalButton", "Additional", m => m.ShowPanel("Additional")).gameObject);
            Prefabs.Text(additional.transform, "Title", "Additional");

            manager.tabButtons = new List<Button>();
            foreach (var name in new[] { "General", "Audio", "Video" }) manager.tabButtons.Add(Button(panel, name + "Button", name, m => m.ShowPanel(name)));
            manager.tabButtons.Add(manager.additionalButtonObject.GetComponent<Button>());
            manager.actionButtons = new List<Button> { Button(panel, "SaveButton", "SAVE", m => m.SaveSettings()),
                Button(panel, "CancelButton", "Cancel", m => m.CancelSettings()), Button(panel, "CloseButton", "X", m => m.CancelSettings()) };
            Prefabs.Wire(manager, "exitWalletButtonObject", Hidden(Button(panel, "ExitWalletButton", "Log out", m => m.OnExitFromAccountClick())));
            Prefabs.Wire(manager, "deleteAccountButtonObject", Hidden(Button(panel, "DeleteAccountButton", "Delete account", m => m.OnDeleteAccountClick())));
            Prefabs.Wire(manager, "exitGameButtonObject", Button(panel, "ExitGameButton", "Exit game", m => m.OnExitFromGameClick()).gameObject);
            Prefabs.Wire(manager, "surrenderButtonObject", Hidden(Button(panel, "SurrenderButton", "Surrender", m => m.Surrender())));
            Prefabs.Wire(manager, "version", Prefabs.Text(panel.transform, "Version", ""));
            Button(panel, "PrivacyButton", "Privacy policy", m => m.OpenPrivacyPolicy());
            return panel;
        }

        static GameObject Tab(SettingsManager manager, string name, string field)
        {
            var go = new GameObject(name + "Panel");
            go.transform.SetParent(manager.transform, false);
            Prefabs.Wire(manager, field, go);
            return go;
        }

        static void Control<T>(Component script, GameObject tab, string field, string label) where T : Component
        {
            var go = new GameObject(field);
            go.transform.SetParent(tab.transform, false);
            LobbyMenus.SettingsLabel(go.transform, label);
            Prefabs.Wire(script, field, go.AddComponent<T>());
        }

        static Button Button(GameObject panel, string name, string label, System.Action<SettingsManager> onClick)
        {
            var go = new GameObject(name);
            go.transform.SetParent(panel.transform, false);
            go.AddComponent<Image>();
            LobbyMenus.SettingsLabel(go.transform, label);
            var button = go.AddComponent<Button>();
            Prefabs.Click(panel, name, onClick);
            return button;
        }

        static GameObject Hidden(Component button)
        {
            button.gameObject.SetActive(false);
            return button.gameObject;
        }
    }
}
