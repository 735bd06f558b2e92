// The lobby's menus: GameMenuController on "LobbyUI" (the radial menu's buttons: profile, tutorial, achievements, referral
// programme, community; the button that opens the menu, the home button, and the match table it hides while a panel is
// open), DialogManager's "SocialNetwork" panel (SocialMediaManager's links), and the labels that show their text through
// a localization key (CustomLocalizedText: menu-* here, settings-* on the settings panel); the login form's keys.
using System.Collections.Generic;
using Thirdweb.Examples;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public static class LobbyMenus
    {
        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Addressables.RegisterFactory("SocialNetwork", SocialNetworkPanel);
            var ui = Bootstrap.Child(canvas, "LobbyUI");
            var menu = ui.AddComponent<GameMenuController>();
            Prefabs.Wire(menu, "buttons", new[]
            {
                Button(ui, "ProfileButton", "menu-profile", menu.OpenProfilePrefab),
                Button(ui, "TutorialButton", "menu-tutorial", menu.OpenTutorialPrefab),
                Button(ui, "AchievementButton", "menu-achievements", menu.OpenAchievementPrefab),
                Button(ui, "ReferralButton", "menu-referral", menu.OpenReferrerPrefab), // the 4th: shown while the referral programme runs
                Button(ui, "SocialButton", "menu-social", menu.OpenSocialNetworkPrefab)
            });
            Prefabs.Wire(menu, "menuButton", Button(ui, "OpenMenuButton", "menu-button", menu.ToggleMenu));
            Prefabs.Wire(menu, "homeButton", Button(ui, "HomeButton", "menu-home", menu.OpenCryptoMode));
            Prefabs.Wire(menu, "cryptoTable", canvas.transform.Find("MatchTable")?.gameObject ?? Bootstrap.Child(canvas, "MatchTable"));
            Prefabs.Wire(menu, "detailsLobbyObject", null); // its fade is not written (ToggleDetailsLobbyObject is empty)
            Keys(canvas, roots);
        }

        /// <summary>The login form's keys: Tab moves to the next input field (the one the scene's EventSystem has selected),
        /// Enter, or a submit in the password field, presses the connect button.</summary>
        static void Keys(GameObject canvas, List<GameObject> roots)
        {
            Bootstrap.Root("EventSystem", roots).AddComponent<EventSystem>();
            var login = canvas.transform.Find("LoginWallet"); // LobbyAccount's
            login.gameObject.AddComponent<TabNavigatorActivator>();
            var form = login.Find("ConnectPanel/LoginForm");
            var connect = form.Find("ButtonConnect").gameObject.AddComponent<Button>();
            connect.onClick.AddListener(login.GetComponent<LoginWalletManager>().ConnectWithCustomAuth);
            Prefabs.Wire(form.gameObject.AddComponent<EnterKeyButtonActivator>(), "targetButton", connect);
            form.Find("Password").gameObject.AddComponent<InputFieldEnter>().SubmitButton = connect;
        }

        static GameObject Button(GameObject parent, string name, string key, UnityAction onClick)
        {
            var go = Bootstrap.Child(parent, name);
            Localized(go.transform, "Label", key);
            go.AddComponent<Button>().onClick.AddListener(onClick);
            return go;
        }

        /// <summary>A text that shows the value of its localization key in the chosen language.</summary>
        public static TextMeshProUGUI Localized(Transform parent, string name, string key)
        {
            var text = Prefabs.Text(parent, name, "");
            Prefabs.Wire(text.gameObject.AddComponent<CustomLocalizedText>(), "localizationKey", key);
            return text;
        }

        /// <summary>A label of the settings panel: its key is "settings-" and the English label in lower case with dashes
        /// (the close button's "X" is no word and stays as it is).</summary>
        public static TextMeshProUGUI SettingsLabel(Transform parent, string label)
        {
            if (label.Length < 2) return Prefabs.Text(parent, "Label", label);
            return Localized(parent, "Label", "settings-" + label.ToLowerInvariant().Replace(' ', '-'));
        }

        /// <summary>The community links: the game's website, its Telegram group and Discord server, and close.</summary>
        static object SocialNetworkPanel()
        {
            var panel = new GameObject("SocialNetwork");
            panel.AddComponent<RectTransform>();
            var social = panel.AddComponent<SocialMediaManager>();
            foreach (var (name, onClick) in new (string, UnityAction)[] { ("Website", social.OpenGameWebsite),
                         ("Telegram", social.OpenTelegramGroup), ("Discord", social.OpenDiscordServer), ("Close", social.CloseSocialMediaPanel) })
            {
                var button = Bootstrap.Child(panel, name);
                Prefabs.Text(button.transform, "Label", name);
                button.AddComponent<Button>().onClick.AddListener(onClick);
            }
            return panel;
        }
    }
}
