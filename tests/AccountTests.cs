/*
 * Drives the LoginWalletManager of the running Lobby through its public button methods, typing
 * into its private TMP input fields by reflection, and checks the panels shown, the notification
 * text, the tokens in PlayerPrefs and the local player's wallet. Lobby must run first in each
 * test, because every helper reads the manager it stores in the shared static field. Register
 * fills the register form, captures the six-digit code the back end writes to the console while
 * the request runs, and submits it. LogIn builds on Register, and the restart helper starts again
 * with the saved data once the access token is out of date.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AccountTests
{
    /// <summary>
    /// Set by Lobby and by RestartWhenTheAccessTokenExpired; Field, Type, Shown and the button
    /// calls all act on this instance, so a stale value after a restart would drive a destroyed
    /// manager.
    /// </summary>
    static LoginWalletManager login;
    /// <summary>
    /// Static, so it keeps counting across tests; together with a Guid it keeps each generated
    /// email unique in the back end, which is started once and shared by all tests.
    /// </summary>
    static int accounts;

    /// <summary>
    /// Waits up to 600 seconds of game time for the Lobby scene and its manager, then runs half a
    /// second of frames before the caller acts.
    /// </summary>
    internal static void Lobby()
    {
        Harness.Start();
        Harness.Until(() => SceneManager.GetActiveScene().name == "Lobby" && LoginWalletManager.Instance != null, 600f);
        login = LoginWalletManager.Instance;
        Harness.Frames(0.5f);
    }

    /// <summary>
    /// Reads a private instance field by reflection, so a renamed field or a wrong type argument
    /// fails at run time rather than at compile time.
    /// </summary>
    static T Field<T>(string name) => (T)typeof(LoginWalletManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(login);
    static void Type(string field, string text) => Field<TMP_InputField>(field).text = text;
    /// <summary>
    /// Uses activeInHierarchy, so a panel counts as shown only when it and all its parents are
    /// active.
    /// </summary>
    static bool Shown(string panel) => Field<GameObject>(panel).activeInHierarchy;

    /// <summary>
    /// The text of the first TextMeshProUGUI named Text_Description under MenuManager, or null when
    /// none exists.
    /// </summary>
    internal static string Notification() =>
        GameObject.Find("MenuManager").GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(t => t.name == "Text_Description")?.text;

    /// <summary>
    /// Compares against the localized value of the key rather than a literal, so the check holds in
    /// whatever language is active; it waits for the default 20 seconds of game time.
    /// </summary>
    static void Press(Action button, string expected)
    {
        button();
        Harness.Until(() => Notification() == LocalizationManager.Instance.GetLocalizedValue(expected));
    }

    /// <summary>Runs the action and returns the code the back end mailed (printed on its console).</summary>
    static string Mailed(Action action, Func<bool> done)
    {
        // The back end runs in-process, so redirecting Console.Out captures what it prints; the
        // finally block restores the console even when the wait times out.
        var console = Console.Out;
        var mail = new StringWriter();
        Console.SetOut(mail);
        try { action(); Harness.Until(done); }
        finally { Console.SetOut(console); }
        // Groups[1].Value is the empty string when nothing matched, so a missing mail gives ""
        // rather than an exception.
        return Regex.Match(mail.ToString(), @"code is (\d{6})").Groups[1].Value;
    }

    internal static (string email, string password) Register()
    {
        // For example, the third call gives player3- followed by 32 hex digits, then @example.com.
        var email = $"player{++accounts}-{Guid.NewGuid():N}@example.com";
        login.ActivateRegisterMode();
        Type("registerEmailInput", email);
        Type("registerPasswordInput", "secret1");
        Type("registerConfirmPasswordInput", "secret1");
        // AgreePrivacy is where empty fields and mismatched passwords are refused (see the last
        // test), so it must succeed before the register call.
        login.AgreePrivacy();
        var code = Mailed(login.ConnectWithCustomAuthRegister, () => Shown("pinCodePanel"));
        Type("pinCodeInputField", code);
        // Returns only after the code-verified notification, so the account is confirmed when
        // Register returns.
        Press(login.SubmitPinCode, "player-notification-code-verified");
        return (email, "secret1");
    }

    internal static string LogIn()
    {
        // Relies on Register leaving the login form filled with the new email and password, so
        // ConnectWithCustomAuth has them without typing.
        Register();
        login.ConnectWithCustomAuth();
        // A wallet name starting with "0x" marks a finished login; the wait has the default
        // 20-second limit.
        Harness.Until(() => Player.LocalPlayer.walletName != null && Player.LocalPlayer.walletName.StartsWith("0x"));
        return Player.LocalPlayer.walletName;
    }

    [Fact]
    public void RegisterSendsAMailedCodeAndShowsThePinPanel()
    {
        Lobby();
        login.ActivateRegisterMode();
        Type("registerEmailInput", "reg@example.com");
        Type("registerPasswordInput", "pw1");
        Type("registerConfirmPasswordInput", "pw1");
        Type("referrerIdInputField", "");
        login.AgreePrivacy();
        // The privacy panel must be open at this point; the register request is sent from it.
        Assert.True(Shown("privacyPanel"));

        var code = Mailed(login.ConnectWithCustomAuthRegister, () => Shown("pinCodePanel"));

        Assert.Matches(@"^\d{6}$", code);
        Assert.False(Shown("registerForm"));
        Assert.Equal(LocalizationManager.Instance.GetLocalizedValue("player-notification-register-code-sent"), Notification());
    }

    [Fact]
    public void TheMailedCodeConfirmsTheAccountAndFillsTheLoginForm()
    {
        Lobby();
        var (email, password) = Register();

        Assert.True(Shown("loginForm"));
        Assert.False(Shown("pinCodePanel"));
        Assert.Equal(email, Field<TMP_InputField>("loginEmailInput").text);
        Assert.Equal(password, Field<TMP_InputField>("loginPasswordInput").text);
    }

    [Fact]
    public void AWrongCodeLeavesThePinPanelOpen()
    {
        Lobby();
        login.ActivateRegisterMode();
        Type("registerEmailInput", "wrong@example.com");
        Type("registerPasswordInput", "pw1");
        Type("registerConfirmPasswordInput", "pw1");
        var code = Mailed(login.ConnectWithCustomAuthRegister, () => Shown("pinCodePanel"));
        // Picks a code that is sure to differ from the mailed one: "000000", or "111111" when the
        // mail happened to hold "000000".
        Type("pinCodeInputField", code == "000000" ? "111111" : "000000");

        Press(login.SubmitPinCode, "player-notification-code-invalid");

        Assert.True(Shown("pinCodePanel"));
    }

    [Fact]
    public void LogInStoresTokensConnectsTheWalletOfTheProfileAndShowsTheLobby()
    {
        Lobby();
        var address = LogIn();

        // GetString with a null default returns null when the key is absent, so these checks fail
        // both for a missing token and for an empty one.
        Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString("access_token", null)));
        Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString("refresh_token", null)));
        // Harness.Run pumps frames until the address task completes.
        Assert.Equal(address, Harness.Run(ThirdwebManager.Instance.GetActiveWallet().GetAddress()));
        Assert.True(Player.LocalPlayer.hasSyncedCastle);
        Assert.False(Player.LocalPlayer.guestAccount);
        Assert.Equal(ShortenAddress.Format(address), login.addressTexts[0].text);
        // Four decimals, as in "12.5000".
        Assert.Matches(@"^\d+\.\d{4}$", login.balanceTexts[0].text);
        Assert.False(Shown("connectPanel"));
    }

    [Fact]
    public void GuestLoginConnectsAGuestWalletWithTheGuestLimits()
    {
        Lobby();
        login.ConnectGuest();
        Harness.Until(() => Player.LocalPlayer.walletName != null && Player.LocalPlayer.walletName.StartsWith("0x"));

        Assert.Equal(1, PlayerPrefs.GetInt("IsGuestWallet", 0));
        Assert.True(Player.LocalPlayer.guestAccount);
        // A guest's castle is -1, while a logged-out player's is -2 (see the logout tests).
        Assert.Equal(-1, (int)Player.LocalPlayer.myCastle);
        Assert.Null(PlayerPrefs.GetString("access_token", null));
        Assert.Equal(ShortenAddress.Format(Player.LocalPlayer.walletName), login.addressTexts[0].text);
    }

    /// <summary>Quits once the access token of the last login has expired and starts again with the saved data.</summary>
    static void RestartWhenTheAccessTokenExpired()
    {
        // Blocks the thread without running any frames, so the game stands still while the token
        // runs out.
        System.Threading.Thread.Sleep(4000); // the tests' back end gives access tokens 3 seconds
        // keepData keeps the same GAME_DATA folder, so the reloaded PlayerPrefs still hold the
        // tokens from the last login.
        Harness.Start(keepData: true);
        Harness.Until(() => SceneManager.GetActiveScene().name == "Lobby" && LoginWalletManager.Instance != null, 600f);
        login = LoginWalletManager.Instance;
    }

    [Fact]
    public void ALaterStartConnectsByItselfRefreshingTheExpiredAccessToken()
    {
        Lobby();
        var address = LogIn();
        // Kept to show later that the refresh replaced it.
        var expired = PlayerPrefs.GetString("access_token", null);

        RestartWhenTheAccessTokenExpired();
        // No login call is made: the restarted game must reach the same wallet on its own, within
        // 120 seconds.
        Harness.Until(() => Player.LocalPlayer != null && Player.LocalPlayer.walletName == address, 120f);

        Harness.Until(() => Thirdweb.Examples.AmberManager.Instance.GetAmberBalance() > 0 && CreateMatchLogic.Instance.normalMode.activeSelf); // Amber and "Play"

        Assert.NotEqual(expired, PlayerPrefs.GetString("access_token", null));
        Assert.True(Player.LocalPlayer.hasSyncedCastle);
        Assert.Equal(ShortenAddress.Format(address), login.addressTexts[0].text);
        Assert.False(Shown("connectPanel"));
    }

    [Fact]
    public void ALaterStartWhoseRefreshIsRefusedLogsOut()
    {
        Lobby();
        LogIn();
        // Revokes the refresh token at the back end while the game keeps its copy, so the refresh
        // after the restart is refused.
        Harness.Run(LoginService.LogoutAccountAsync(PlayerPrefs.GetString("refresh_token", null))); // the session ends elsewhere

        RestartWhenTheAccessTokenExpired();
        Harness.Until(() => ThirdwebManager.Instance.GetActiveWallet() == null && PlayerPrefs.GetString("refresh_token", null) == null, 120f);

        Assert.Null(PlayerPrefs.GetString("access_token", null));
        Assert.Equal(-2, (int)Player.LocalPlayer.myCastle);
        Assert.True(Shown("connectPanel"));
    }

    [Fact]
    public void PasswordResetByTheMailedCodeLetsTheNewPasswordLogIn()
    {
        Lobby();
        var (email, _) = Register();
        login.ActivateRegisterMode();
        Type("resetEmailInputField", email);
        // The reset code is mailed the same way as the registration code.
        var code = Mailed(login.RequestPasswordReset, () => Shown("resetCodePanel"));
        Type("resetCodeInputField", code);
        Type("newPasswordInputField", "newpass9");
        Type("confirmNewPasswordInputField", "newpass9");

        Press(login.ResetPassword, "player-notification-password-changed");

        Assert.True(Shown("loginForm"));
        Assert.False(Shown("resetCodePanel"));
        // Logs in again with the new password; reaching a wallet name starting with "0x" is the
        // proof.
        login.ActivateLoginMode();
        Type("loginEmailInput", email);
        Type("loginPasswordInput", "newpass9");
        login.ConnectWithCustomAuth();
        Harness.Until(() => Player.LocalPlayer.walletName != null && Player.LocalPlayer.walletName.StartsWith("0x"));
    }

    [Fact]
    public void LogOutClearsTheTokensDisconnectsTheWalletAndTheCastle()
    {
        Lobby();
        LogIn();

        Press(login.Logout, "player-notification-logout-success");
        Harness.Until(() => ThirdwebManager.Instance.GetActiveWallet() == null);

        Assert.Null(PlayerPrefs.GetString("access_token", null));
        Assert.Null(PlayerPrefs.GetString("refresh_token", null));
        Assert.Equal(-2, (int)Player.LocalPlayer.myCastle);
        Assert.True(Shown("connectPanel"));
    }

    [Fact]
    public void DeleteAccountRemovesItSoItsPasswordNoLongerLogsIn()
    {
        Lobby();
        var (email, password) = Register();
        login.ConnectWithCustomAuth();
        // Waits for the castle sync, so the account is fully logged in before it is deleted.
        Harness.Until(() => Player.LocalPlayer.hasSyncedCastle);

        Press(login.DeleteAccount, "player-notification-account-deleted");
        Harness.Until(() => ThirdwebManager.Instance.GetActiveWallet() == null);
        Assert.Null(PlayerPrefs.GetString("access_token", null));

        // The deleted account's old credentials must now be refused.
        Type("loginEmailInput", email);
        Type("loginPasswordInput", password);
        Press(login.ConnectWithCustomAuth, "player-notification-invalid-credentials");
    }

    [Fact]
    public void TheScreensShowWhatTheServerRefuses()
    {
        Lobby();
        var (email, _) = Register();

        login.ActivateRegisterMode();
        Type("registerEmailInput", email);
        Type("registerPasswordInput", "other1");
        Type("registerConfirmPasswordInput", "other1");
        login.AgreePrivacy();
        // The same email a second time is refused, and the form stays on register without opening
        // the pin panel.
        Press(login.ConnectWithCustomAuthRegister, "player-notification-email-taken");
        Assert.True(Shown("registerForm"));
        Assert.False(Shown("pinCodePanel"));

        Type("resetEmailInputField", "nobody@example.com");
        Press(login.RequestPasswordReset, "player-notification-account-not-found");
        Assert.True(Shown("resetEmailPanel"));

        Type("resetEmailInputField", email);
        Mailed(login.RequestPasswordReset, () => Shown("resetCodePanel"));
        // Not even six digits, and still answered as an invalid code rather than a format error.
        Type("resetCodeInputField", "wrong");
        Type("newPasswordInputField", "newpass9");
        Type("confirmNewPasswordInputField", "newpass9");
        Press(login.ResetPassword, "player-notification-code-invalid");
        Assert.True(Shown("resetCodePanel"));
    }

    [Fact]
    public void TheScreensRefuseEmptyOrMismatchedFields()
    {
        Lobby();
        // With nothing typed, each action is refused with its own notification. The order matters:
        // the reset fields are filled only after the empty-field checks, so the mismatch check is
        // reached.
        Press(login.ConnectWithCustomAuth, "player-notification-login-empty-fields");
        Press(login.DeleteAccount, "player-notification-delete-account-login-required");
        Press(login.RequestPasswordReset, "player-notification-reset-empty-email");
        Press(login.ResetPassword, "player-notification-reset-empty-fields");
        Type("resetEmailInputField", "a@example.com");
        Type("resetCodeInputField", "123456");
        Type("newPasswordInputField", "one");
        Type("confirmNewPasswordInputField", "two");
        Press(login.ResetPassword, "player-notification-register-password-mismatch");
        Press(login.SubmitPinCode, "player-notification-code-empty");

        login.ActivateRegisterMode();
        Press(login.AgreePrivacy, "player-notification-register-empty-fields");
        Type("registerEmailInput", "b@example.com");
        Type("registerPasswordInput", "one");
        Type("registerConfirmPasswordInput", "two");
        Press(login.AgreePrivacy, "player-notification-register-password-mismatch");
        // A refused AgreePrivacy leaves the privacy panel closed.
        Assert.False(Shown("privacyPanel"));
    }
}
