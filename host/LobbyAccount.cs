// The Lobby's account part: the login window (LoginWalletManager with its tabs, forms, PIN and reset panels, the buttons
// that open and leave the reset panel, the wallet's balance and address texts, shown while connected), the
// NotificationManager with its "MenuManager" parent and notification prefab, and the AmberManager whose balance a login
// fetches. The scene's onStart event starts the auto-connect, as the scene wires it.
using System.Collections.Generic;
using Thirdweb.Examples;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Make builds the login window, the notification and Amber roots in one pass, and the helpers
    /// below create each child and hand it to LoginWalletManager or another component under the
    /// field name given as a string.
    /// </summary>
    public static class LobbyAccount
    {
        /// <summary>
        /// Holds the notification template once built; Notification returns this same object on
        /// later calls instead of building a second one.
        /// </summary>
        static GameObject notification;

        /// <summary>
        /// The order of steps matters: the wallet and connect objects must exist before the
        /// onConnected and onDisconnected lambdas that capture them, and every form is created
        /// under the connect panel so that hiding that panel hides them all.
        /// </summary>
        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Bootstrap.Root("MenuManager", roots).AddComponent<MenuManager>(); // kept from the first Lobby on, with the notifications

            var notifications = Bootstrap.Root("NotificationManager", roots).AddComponent<NotificationManager>();
            Prefabs.Wire(notifications, "notificationPrefab", Notification());

            var amberObject = Bootstrap.Root("AmberManager", roots);
            var amber = amberObject.AddComponent<AmberManager>();
            // The Amber text is a child of AmberStats, so AmberManager receives both the container
            // and the text inside it.
            var amberStats = Bootstrap.Child(amberObject, "AmberStats");
            Prefabs.Wire(amber, "amberStats", amberStats);
            Prefabs.Wire(amber, "amberCoin", Prefabs.Text(amberStats.transform, "Amber", ""));

            var login = Bootstrap.Child(canvas, "LoginWallet");
            var manager = login.AddComponent<LoginWalletManager>();
            // AutoConnectWallet runs only when the manager raises onStart; nothing in Make calls
            // it directly.
            manager.onStart.AddListener(manager.AutoConnectWallet);

            var wallet = Bootstrap.Child(login, "Wallet");
            // The wallet texts start hidden and only the onConnected listener below shows them.
            wallet.SetActive(false);
            manager.balanceTexts = new List<TMP_Text> { Prefabs.Text(wallet.transform, "Balance", "") }; // MaticManager's too
            manager.addressTexts = new List<TMP_Text> { Prefabs.Text(wallet.transform, "Address", "") };

            var connect = Panel(login, manager, "connectPanel", "ConnectPanel", true);
            // Connected and disconnected states are mirror images: one of the connect panel and
            // the wallet is active and the other is not; the event's argument is ignored.
            manager.onConnected.AddListener(_ => { connect.SetActive(false); wallet.SetActive(true); });
            manager.onDisconnected.AddListener(() => { connect.SetActive(true); wallet.SetActive(false); });
            // Each tab gets an Image on its own object and a "Label" text that is wired separately
            // as loginLabel or registerLabel.
            var loginTab = Panel(connect, manager, "loginTab", "LoginTab", true);
            loginTab.AddComponent<Image>();
            Prefabs.Wire(manager, "loginLabel", Prefabs.Text(loginTab.transform, "Label", "Login"));
            var registerTab = Panel(connect, manager, "registerTab", "RegisterTab", true);
            registerTab.AddComponent<Image>();
            Prefabs.Wire(manager, "registerLabel", Prefabs.Text(registerTab.transform, "Label", "Register"));
            var authTitle = Panel(connect, manager, "authTitleForm", "AuthTitle", true);
            // The auth title starts visible and the reset title hidden; the two Switch buttons
            // below exchange them.
            var resetTitle = Panel(connect, manager, "resetTitleForm", "ResetTitle", false);

            var loginForm = Panel(connect, manager, "loginForm", "LoginForm", true);
            Input(loginForm, manager, "loginEmailInput", "Email");
            Input(loginForm, manager, "loginPasswordInput", "Password");
            // No Button is added here; LobbyMenus.Keys finds this object by the path
            // "ConnectPanel/LoginForm/ButtonConnect" and the "Password" field next to it, so
            // renaming either child breaks that lookup.
            Panel(loginForm, manager, "buttonConnect", "ButtonConnect", true);

            // At start, within the connect panel, only the login form is active; the register
            // form, PIN and reset panels start inactive.
            var registerForm = Panel(connect, manager, "registerForm", "RegisterForm", false);
            Input(registerForm, manager, "registerEmailInput", "Email");
            Input(registerForm, manager, "registerPasswordInput", "Password");
            Input(registerForm, manager, "registerConfirmPasswordInput", "ConfirmPassword");
            Input(registerForm, manager, "referrerIdInputField", "ReferrerId");

            var pin = Panel(connect, manager, "pinCodePanel", "PinCodePanel", false);
            Input(pin, manager, "pinCodeInputField", "PinCode");

            var resetEmail = Panel(connect, manager, "resetEmailPanel", "ResetEmailPanel", false);
            Input(resetEmail, manager, "resetEmailInputField", "Email");
            var resetCode = Panel(connect, manager, "resetCodePanel", "ResetCodePanel", false);
            Input(resetCode, manager, "resetCodeInputField", "Code");
            Input(resetCode, manager, "newPasswordInputField", "NewPassword");
            Input(resetCode, manager, "confirmNewPasswordInputField", "ConfirmNewPassword");

            // "Forgot password" swaps the login form and title for the reset e-mail panel and title; "Back" swaps them back
            Switch(loginForm, "ForgotPasswordButton", "Forgot password", new[] { resetEmail, resetTitle }, new[] { loginForm, authTitle });
            Switch(resetEmail, "BackToLoginButton", "Back", new[] { loginForm, authTitle }, new[] { resetEmail, resetTitle });

            // The privacy panel and loading indicator are children of the login object, not of the
            // connect panel, so connecting does not hide them.
            Panel(login, manager, "privacyPanel", "PrivacyPanel", false);
            Panel(login, manager, "loadingIndicator", "LoadingIndicator", false);
        }

        /// <summary>
        /// Sets the active state before wiring and returns the object, so callers can nest inputs
        /// or further panels inside it.
        /// </summary>
        static GameObject Panel(GameObject parent, LoginWalletManager manager, string field, string name, bool active)
        {
            var go = Bootstrap.Child(parent, name);
            go.SetActive(active);
            Prefabs.Wire(manager, field, go);
            return go;
        }

        /// <summary>
        /// A click first activates every object in show, then deactivates every object in hide; an
        /// object listed in both would end up hidden.
        /// </summary>
        static void Switch(GameObject parent, string name, string label, GameObject[] show, GameObject[] hide)
        {
            var go = Bootstrap.Child(parent, name);
            Prefabs.Text(go.transform, "Label", label);
            go.AddComponent<Button>().onClick.AddListener(() =>
            {
                foreach (var o in show) o.SetActive(true);
                foreach (var o in hide) o.SetActive(false);
            });
        }

        /// <summary>
        /// The TMP_InputField component, not its GameObject, is what gets wired.
        /// </summary>
        static void Input(GameObject parent, LoginWalletManager manager, string field, string name)
        {
            Prefabs.Wire(manager, field, Bootstrap.Child(parent, name).AddComponent<TMP_InputField>());
        }

        /// <summary>NotificationManager's prefab: the alert with its message and the countdown.</summary>
        static GameObject Notification()
        {
            if (notification != null) return notification;
            // The template is built on the first call only; the two texts start empty.
            notification = Prefabs.Template("Notification");
            var alert = Bootstrap.Child(notification, "DialogAlert");
            Prefabs.Text(Bootstrap.Child(alert, "Description").transform, "Text_Description", "");
            Prefabs.Text(Bootstrap.Child(alert, "Timer").transform, "Timer_Text", "");
            return notification;
        }
    }
}
