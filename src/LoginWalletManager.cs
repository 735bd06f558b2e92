/*
 * Runs the sign-in screen and the wallet session. It switches the login and register tabs, sends
 * login, registration, pin and password-reset requests through TokenService and LoginService, and
 * turns a verified access token into a Thirdweb in-app wallet. Tokens are kept in PlayerPrefs
 * under access_token and refresh_token; login writes them, and refresh, delete and logout read
 * them. After a wallet connects, its address is checked against the profile, and the labels, the
 * Amber data and the local Player are set up. Logout always ends in Disconnect, which removes the
 * wallet and the stored tokens.
 */
using DG.Tweening;
using Mirror;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Thirdweb;
using Thirdweb.Unity;
using Thirdweb.Examples;
using Thirdweb.Examples.Scripts.Utils.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Which form is shown. Login is value 0, so it is also the default value of _currentMode.
/// </summary>
public enum AuthMode
{
    Login,
    Register
}
/// <summary>
/// Scene component kept as a static Instance. The public methods are meant to be wired to UI
/// buttons, and the private async chains do the network work.
/// </summary>
public class LoginWalletManager : MonoBehaviour
{
    [Header("Buttons")]
    [SerializeField] private GameObject loginTab;
    [SerializeField] private GameObject registerTab;
    [SerializeField] private GameObject buttonConnect;

    [Header("Input Fields")]
    [SerializeField] private TMP_InputField loginEmailInput;
    [SerializeField] private TMP_InputField loginPasswordInput;
    [SerializeField] private TMP_InputField registerEmailInput;
    [SerializeField] private TMP_InputField registerPasswordInput;
    [SerializeField] private TMP_InputField referrerIdInputField;
    [SerializeField] private TMP_InputField registerConfirmPasswordInput;
    [SerializeField] private TMP_InputField resetEmailInputField;
    [SerializeField] private TMP_InputField resetCodeInputField;
    [SerializeField] private TMP_InputField newPasswordInputField;
    [SerializeField] private TMP_InputField confirmNewPasswordInputField;

    [Header("Tab Icons")]
    [SerializeField] private Sprite loginActiveTab;
    [SerializeField] private Sprite loginDisabledTab;
    [SerializeField] private Sprite registerActiveTab;
    [SerializeField] private Sprite registerDisabledTab;

    [Header("Labels")]
    [SerializeField] private TextMeshProUGUI loginLabel;
    [SerializeField] private TextMeshProUGUI registerLabel;
    readonly Color _activeColor = Color.white;
    /// <summary>
    /// Grey used for the unselected tab label: each channel is 149/255, about 0.584.
    /// </summary>
    readonly Color _inactiveColor = new Color(149f / 255f, 149f / 255f, 149f / 255f);

    [Header("Forms")]
    [SerializeField] private GameObject loginForm;
    [SerializeField] private GameObject registerForm;
    [SerializeField] private GameObject authTitleForm;
    [SerializeField] private GameObject resetTitleForm;
    [SerializeField] private GameObject privacyPanel;
    [SerializeField] private GameObject connectPanel;

    [Header("Pin Code Verification")]
    [SerializeField] private GameObject pinCodePanel;
    [SerializeField] private TMP_InputField pinCodeInputField;

    [Header("Password Reset")]
    [SerializeField] private GameObject resetEmailPanel;
    [SerializeField] private GameObject resetCodePanel;

    [Header("Loading Indicator")]
    [SerializeField] private GameObject loadingIndicator;

    [Header("Events")]
    public UnityEngine.Events.UnityEvent onStart;
    /// <summary>
    /// Raised with the wallet address once a wallet is connected. The guest path and
    /// AutoConnectWallet raise it before the Amber fetch; ConnectWallet raises it only after the
    /// profile check passes.
    /// </summary>
    public UnityEngine.Events.UnityEvent<string> onConnected;
    public UnityEngine.Events.UnityEvent onDisconnected;
    public UnityEngine.Events.UnityEvent onConnectionRequested;
    public UnityEngine.Events.UnityEvent onTransferAmber;

    [Header("UI Elements")]
    public List<TMP_Text> balanceTexts;
    public List<TMP_Text> addressTexts;

    private string _address;
    private string _localKey;
    /// <summary>
    /// Static so that the handler from an earlier connect can be found and unsubscribed from the
    /// local Player before a new one is attached. Without this, each reconnect would stack another
    /// label-updating handler.
    /// </summary>
    private static Action<string> _onDomainWalletChanged;

    /// <summary>
    /// Starts as Login because that is the enum's zero value. An early ActivateLoginMode call
    /// therefore returns without touching the UI.
    /// </summary>
    private AuthMode _currentMode;

    /// <summary>
    /// Holds the registration email and password between ConnectWithCustomAuthRegister and
    /// SubmitPinCode. The pin check needs them, and a successful check copies them into the login
    /// fields.
    /// </summary>
    private string _tempRegisteredEmail;
    private string _tempRegisteredPassword;
    public static LoginWalletManager Instance { get; private set; }

    /// <summary>
    /// Sets the singleton, forgets any address and clears the match session before onStart
    /// listeners run. This way listeners never see a previous user's state.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        _address = null;
        CreateMatchLogic.Instance?.ClearSessionForCurrentUser();
        onStart?.Invoke();
    }

    /// <summary>
    /// Clears every credential input whenever the component is disabled, so typed emails and
    /// passwords don't stay in the fields.
    /// </summary>
    private void OnDisable()
    {
        ClearLoginFields();
        ClearRegisterFields();
        ClearPasswordResetFields();
    }

    /// <summary>
    /// Ignores a request for the mode already shown. That skips the field clearing which
    /// ActivateLoginUI and ActivateRegisterUI would otherwise do.
    /// </summary>
    private void SetMode(AuthMode mode)
    {
        if (_currentMode == mode)
        {
            return;
        }

        _currentMode = mode;
        switch (mode)
        {
            case AuthMode.Login:
                ActivateLoginUI();
                break;
            case AuthMode.Register:
                ActivateRegisterUI();
                break;
            default:
                ActivateLoginUI();
                break;
        }
    }

    /// <summary>
    /// Shows only the login form, hides the pin and reset panels, highlights the login tab and
    /// empties the login inputs.
    /// </summary>
    private void ActivateLoginUI()
    {
        loginForm.SetActive(true);
        registerForm.SetActive(false);
        pinCodePanel.SetActive(false);
        resetEmailPanel.SetActive(false);
        resetCodePanel.SetActive(false);

        UpdateLabelColors(true, false);
        UpdateTabIcons(true, false);
        ClearLoginFields();
    }

    /// <summary>
    /// Mirror of ActivateLoginUI for the register form. It empties the register inputs but leaves
    /// referrerIdInputField unchanged.
    /// </summary>
    private void ActivateRegisterUI()
    {
        loginForm.SetActive(false);
        registerForm.SetActive(true);
        pinCodePanel.SetActive(false);
        resetEmailPanel.SetActive(false);
        resetCodePanel.SetActive(false);

        UpdateLabelColors(false, true);
        UpdateTabIcons(false, true);
        ClearRegisterFields();
    }

    public void ActivateLoginMode()
    {
        SetMode(AuthMode.Login);
    }

    public void ActivateRegisterMode()
    {
        SetMode(AuthMode.Register);
    }

    #region Manual Login
    /// <summary>
    /// Email/password login. It gets a token pair, stores it, then hands the access token to
    /// VerifyAccessTokenAsync, which on success builds the wallet. Replies follow the same pattern
    /// used throughout this class: HasError shows the localized error key, HasMessage shows the raw
    /// text only for status 500 and otherwise just logs it, and anything else counts as success.
    /// </summary>
    public async void ConnectWithCustomAuth()
    {
        try
        {
            if (string.IsNullOrEmpty(loginEmailInput.text) || string.IsNullOrEmpty(loginPasswordInput.text))
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-login-empty-fields"));
                return;
            }

            var response = await TokenService.GetTokenFromServerAsync(loginEmailInput.text, loginPasswordInput.text);

            if (response.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.error));
                return;
            }

            if (response.HasMessage)
            {
                if (response.statusCode == 500)
                {
                    NotificationManager.ShowNotification(response.message);
                }

                Debug.Log($"Message from server: {response.message}");
                return;
            }

            // The tokens are saved before verification, because RefreshAccessTokenAsync reads
            // refresh_token back from PlayerPrefs if verification returns 401.
            PlayerPrefs.SetString("access_token", response.payload.accessToken);
            PlayerPrefs.SetString("refresh_token", response.payload.refreshToken);
            PlayerPrefs.Save();

            // Listeners are told a connection is under way only after credentials are accepted,
            // not when the button is pressed.
            onConnectionRequested?.Invoke();
            await VerifyAccessTokenAsync(response.payload.accessToken);
        }
        catch (Exception ex)
        {
            Debug.LogError("Failed with login data: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks an access token with the server. On status 401 it goes through
    /// RefreshAccessTokenAsync, which calls back into this method with the new token. Only a
    /// verified token, taken from the verification payload, reaches ConnectWithPayload.
    /// </summary>
    private async Task VerifyAccessTokenAsync(string accessToken)
    {
        try
        {
            var verificationResponse = await TokenService.VerifyAccessTokenAsync(accessToken);

            if (verificationResponse.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(verificationResponse.error));
                return;
            }

            if (verificationResponse.HasMessage)
            {
                switch(verificationResponse.statusCode)
                {
                    case 401:
                        await RefreshAccessTokenAsync(PlayerRefreshTokenState.Login);
                        break;
                    case 500:
                        NotificationManager.ShowNotification(verificationResponse.message);
                        break;
                }
                
                Debug.Log($"Message from server: {verificationResponse.message}");
                return;
            }

            ConnectWithPayload(verificationResponse.payload.accessToken);
        }
        catch (Exception ex)
        {
            Debug.LogError("Failed with verification response: " + ex.Message);
        }
    }

    /// <summary>
    /// Swaps the stored refresh token for a new access token. It then resumes the caller's flow:
    /// Login re-verifies and connects, Delete re-runs DeleteAccount. Any exception here is treated
    /// as a lost session, and the stored tokens and auto-connect options are wiped.
    /// </summary>
    private async Task RefreshAccessTokenAsync(PlayerRefreshTokenState state)
    {
        try
        {
            var response = await TokenService.RefreshAccessTokenAsync(PlayerPrefs.GetString("refresh_token", null));

            if (response.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.error));
                return;
            }

            if (response.HasMessage)
            {
                if(response.statusCode == 500)
                {
                    NotificationManager.ShowNotification(response.message);
                }

                Debug.Log($"Message from server: {response.message}");
                return;
            }

            switch(state)
            {
                case PlayerRefreshTokenState.Login:
                    await VerifyAccessTokenAsync(response.payload.accessToken);
                    break;
                case PlayerRefreshTokenState.Delete:
                    DeleteAccount();
                    break;
            }
        }
        catch (Exception ex)
        {
            Debug.Log($"Message from server: {ex.Message}");
            HandleLogoutAndDisconnect();
        }
    }

    /// <summary>
    /// Builds in-app wallet options that authenticate through the AuthEndpoint provider. The
    /// verified access token is the payload, and the wallet encryption key comes from the current
    /// environment. Chain 137 is the same chain the balance reads below use.
    /// </summary>
    private void ConnectWithPayload(string payload)
    {
        var inAppWalletOptions = new InAppWalletOptions(null, null, Thirdweb.AuthProvider.AuthEndpoint, payload, null, null, EnvironmentManager.Current.walletEncryptionKey);
        var walletOptions = new Thirdweb.Unity.WalletOptions(provider: Thirdweb.Unity.WalletProvider.InAppWallet, chainId: 137, inAppWalletOptions: inAppWalletOptions);
        ConnectWallet(walletOptions);
    }
    #endregion

    #region Register
    /// <summary>
    /// First register step. It validates the inputs, then swaps the connect panel for the privacy
    /// panel. The actual request is sent only when ConnectWithCustomAuthRegister runs after the
    /// user agrees.
    /// </summary>
    public void AgreePrivacy()
    {
        if (string.IsNullOrEmpty(registerEmailInput.text) || string.IsNullOrEmpty(registerPasswordInput.text))
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-register-empty-fields"));
            return;
        }

        if (registerPasswordInput.text != registerConfirmPasswordInput.text)
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-register-password-mismatch"));
            return;
        }

        privacyPanel.SetActive(true);
        connectPanel.SetActive(false);
    }

    /// <summary>
    /// Second register step. It restores the connect panel, validates the inputs again, keeps the
    /// credentials for the pin step and sends the registration. On success the pin panel replaces
    /// the form. On error or a server message the form is shown again so the user can retry. The
    /// finally block always hides the loading indicator.
    /// </summary>
    public async void ConnectWithCustomAuthRegister()
    {
        try
        {
            privacyPanel.SetActive(false);
            connectPanel.SetActive(true);
            // The same checks as AgreePrivacy, repeated so that no request is ever sent with empty
            // or mismatched fields.
            if (string.IsNullOrEmpty(registerEmailInput.text) || string.IsNullOrEmpty(registerPasswordInput.text))
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-register-empty-fields"));
                return;
            }

            if (registerPasswordInput.text != registerConfirmPasswordInput.text)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-register-password-mismatch"));
                return;
            }

            // The form is hidden only when a loading indicator is assigned. Otherwise it stays
            // visible during the request.
            if (loadingIndicator)
            {
                registerForm.SetActive(false);
                loadingIndicator.SetActive(true);
            }

            _tempRegisteredEmail = registerEmailInput.text;
            _tempRegisteredPassword = registerPasswordInput.text;

            // The referrer field is sent as typed, including when it is empty.
            var response = await LoginService.RegisterUserAsync(registerEmailInput.text, registerPasswordInput.text, referrerIdInputField.text);

            if (response.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.error));
                registerForm.SetActive(true);
                return;
            }

            if (response.HasMessage)
            {
                if (response.statusCode == 500)
                {
                    NotificationManager.ShowNotification(response.message);
                }

                registerForm.SetActive(true);
                Debug.Log($"Message from server: {response.message}");
                return;
            }

            if (response.HasSuccess)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.success));

                registerForm.SetActive(false);
                pinCodePanel.SetActive(true);
            }
        }
        catch (Exception ex)
        {
            loadingIndicator.SetActive(false);
            registerForm.SetActive(true);
            Debug.Log("Failed with the register data: " + ex.Message);
        }
        finally
        {
            loadingIndicator.SetActive(false);
        }
    }

    /// <summary>
    /// Confirms the emailed pin using the email and password kept from registration. On success it
    /// switches to login mode and copies those credentials into the login inputs.
    /// </summary>
    public async void SubmitPinCode()
    {
        try
        {
            loadingIndicator.SetActive(true);
            var pinCode = pinCodeInputField.text;

            // An empty pin returns before any request, and the finally block still hides the
            // loading indicator shown just above.
            if(string.IsNullOrEmpty(pinCode))
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-code-empty"));
                return;
            }

            var response = await LoginService.VerifyPinCodeAsync(_tempRegisteredEmail, _tempRegisteredPassword, pinCode);

            if (response.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.error));
                pinCodePanel.SetActive(true);
                return;
            }

            if (response.HasMessage)
            {
                if (response.statusCode == 500)
                {
                    NotificationManager.ShowNotification(response.message);
                }

                pinCodePanel.SetActive(true);
                Debug.Log($"Message from server: {response.message}");
                return;
            }

            if (response.HasSuccess)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.success));

                pinCodePanel.SetActive(false);
                // SetMode must come before the fields are filled. ActivateLoginUI clears the login
                // inputs, so filling them first would lose the credentials.
                SetMode(AuthMode.Login);

                loginEmailInput.text = _tempRegisteredEmail;
                loginPasswordInput.text = _tempRegisteredPassword;

                // Emptied so that a later SubmitPinCode can't reuse the old registration
                // credentials.
                _tempRegisteredEmail = string.Empty;
                _tempRegisteredPassword = string.Empty;
            }
        }
        catch (Exception ex)
        {
            pinCodePanel.SetActive(true);
            Debug.Log("Failed with the register data: " + ex.Message);
        }
        finally
        {
            loadingIndicator.SetActive(false);
        }
    }
    #endregion

    #region ResetPasswordLogic
    /// <summary>
    /// First reset step. It sends the email, and on success swaps the email panel for the code
    /// panel. On error, a server message or an exception, the email panel comes back so the user
    /// can retry.
    /// </summary>
    public async void RequestPasswordReset()
    {
        try
        {
            if (string.IsNullOrEmpty(resetEmailInputField.text))
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-reset-empty-email"));
                return;
            }

            resetEmailPanel.SetActive(false);
            loadingIndicator.SetActive(true);

            var response = await LoginService.RequestPasswordResetAsync(resetEmailInputField.text);

            if (response.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.error));
                resetEmailPanel.SetActive(true);
                resetCodePanel.SetActive(false);
                return;
            }

            if (response.HasMessage)
            {
                if (response.statusCode == 500)
                {
                    NotificationManager.ShowNotification(response.message);
                }

                resetEmailPanel.SetActive(true);
                resetCodePanel.SetActive(false);
                Debug.Log($"Message from server: {response.message}");
                return;
            }

            if (response.HasSuccess)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.success));

                resetEmailPanel.SetActive(false);
                resetCodePanel.SetActive(true);
            }
        }
        catch (Exception ex)
        {
            resetEmailPanel.SetActive(true);
            resetCodePanel.SetActive(false);
            Debug.Log("Failed with the register data: " + ex.Message);
        }
        finally
        {
            loadingIndicator.SetActive(false);
        }
    }

    /// <summary>
    /// Second reset step. It needs the email, code and both new-password fields, and the two
    /// passwords must match. On success it hides the code panel, shows the login form and clears
    /// the reset inputs.
    /// </summary>
    public async void ResetPassword()
    {
        try
        {
            if (string.IsNullOrEmpty(resetEmailInputField.text) || string.IsNullOrEmpty(resetCodeInputField.text) || string.IsNullOrEmpty(newPasswordInputField.text) || string.IsNullOrEmpty(confirmNewPasswordInputField.text))
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-reset-empty-fields"));
                return;
            }

            if (newPasswordInputField.text != confirmNewPasswordInputField.text)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-register-password-mismatch"));
                return;
            }

            // The service takes the new password before the code, which is the reverse of the
            // field order on screen.
            var response = await LoginService.ResetPasswordAsync(resetEmailInputField.text, newPasswordInputField.text, resetCodeInputField.text);

            if (response.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.error));
                return;
            }

            if (response.HasMessage)
            {
                if (response.statusCode == 500)
                {
                    NotificationManager.ShowNotification(response.message);
                }

                Debug.Log($"Message from server: {response.message}");
                return;
            }

            if (response.HasSuccess)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(response.success));

                resetCodePanel.SetActive(false);
                loginForm.SetActive(true);
                ClearPasswordResetFields();
            }
        }
        catch (Exception ex)
        {
            Debug.Log("Failed with the reset password data: " + ex.Message);
        }
    }

    /// <summary>
    /// Each field is null-checked because OnDisable calls this even when the reset inputs are not
    /// assigned.
    /// </summary>
    private void ClearPasswordResetFields()
    {
        if (resetEmailInputField != null)
            resetEmailInputField.text = string.Empty;

        if (resetCodeInputField != null)
            resetCodeInputField.text = string.Empty;

        if (newPasswordInputField != null)
            newPasswordInputField.text = string.Empty;

        if (confirmNewPasswordInputField != null)
            confirmNewPasswordInputField.text = string.Empty;
    }
    #endregion

    #region DeleteAccount
    /// <summary>
    /// Deletes the account with the stored access token. A 401 reply goes through
    /// RefreshAccessTokenAsync with state Delete, which calls this method again. On success it
    /// calls Disconnect directly, which skips the server logout that Logout would send.
    /// </summary>
    public async void DeleteAccount()
    {
        try
        {
            var accessToken = PlayerPrefs.GetString("access_token", null);

            if (string.IsNullOrEmpty(accessToken))
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-delete-account-login-required"));
                return;
            }

            var deleteAccountResponse = await LoginService.DeleteAccountAsync(accessToken);

            if (deleteAccountResponse.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(deleteAccountResponse.error));
                return;
            }

            if (deleteAccountResponse.HasMessage)
            {
                switch (deleteAccountResponse.statusCode)
                {
                    case 401:
                        await RefreshAccessTokenAsync(PlayerRefreshTokenState.Delete);
                        break;
                    case 500:
                        NotificationManager.ShowNotification(deleteAccountResponse.message);
                        break;
                }

                Debug.Log($"Message from server: {deleteAccountResponse.message}");
                return;
            }

            if (deleteAccountResponse.HasSuccess)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(deleteAccountResponse.success));
                Disconnect();
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Failed to connect guest wallet: " + ex.Message);
        }
    }
    #endregion

    #region Connect Wallet
    /// <summary>
    /// Restores a session from the wallet Thirdweb already holds as active. If there is no wallet,
    /// it reloads the lobby and shows the connect button. If there is one, the wallet is checked
    /// against the profile before balances, labels, the domain handler, Amber data and match setup
    /// are applied.
    /// </summary>
    public async void AutoConnectWallet()
    {
        try
        {
            var wallet = ThirdwebManager.Instance.GetActiveWallet();

            if (wallet != null)
            {
                _address = await wallet.GetAddress();
                onConnected?.Invoke(_address);

                var profile = await ProfileService.GetProfileAsync();

                if(profile != null)
                {
                    // The profile stores the address in lowercase, so the wallet address is
                    // lowercased before the comparison. For example, 0xAbC becomes 0xabc. A
                    // mismatch means the wallet belongs to someone else, so the lobby is reloaded
                    // and the user is logged out.
                    if (profile.walletAddress != _address.ToLower())
                    {
                        if (MatchLoader.Instance != null)
                            StartCoroutine(MatchLoader.Instance.LoadLobbyReplacingCurrent());

                        Logout();

                        return;
                    }

                    Player.LocalPlayer.CmdSetCastleSkin(profile.selectedCastle);
                }
                else
                {
                    // A missing profile while a refresh token still exists is treated as an
                    // expired session. Without a refresh token, the session is taken as a guest or
                    // unlinked wallet, and the IsGuestWallet flag written by ConnectGuestWallet
                    // decides which.
                    var refreshToken = PlayerPrefs.GetString("refresh_token", null);
                    // Logs only whether the token is present, never its value.
                    Debug.LogError($"Current refresh token is: {(string.IsNullOrEmpty(refreshToken) ? "empty" : "set")}");
                    if (!string.IsNullOrEmpty(refreshToken))
                    {
                        Debug.Log("Profile is null after reconnect because refresh token was expired! Logout");

                        if (MatchLoader.Instance != null)
                            StartCoroutine(MatchLoader.Instance.LoadLobbyReplacingCurrent());

                        buttonConnect?.SetActive(true);
                        Logout();

                        return;
                    }

                    var isGuestAccount = PlayerPrefs.GetInt("IsGuestWallet", 0) == 1;
                    Player.LocalPlayer.CmdSetupGuestAccount(isGuestAccount);
                    // -1 is the same castle skin value that ConnectGuestWallet sends for a guest.
                    Player.LocalPlayer.CmdSetCastleSkin(-1);

                    Debug.LogError($"The current account guest is: {isGuestAccount}");
                }

                var balance = await wallet.GetBalance(chainId: 137);
                // Formats the wei balance as a decimal with four places.
                var balancePol = balance.ToString().ToEth(4, true);
                balanceTexts.ForEach(t => { t.text = balancePol; });

                // The initial label shows the full domain when one is set. The handler below shows
                // only the part before the first dot, so "castle.poly" becomes "castle".
                addressTexts.ForEach(t => { t.text = !string.IsNullOrEmpty(Player.LocalPlayer.domainWallet) ? Player.LocalPlayer.domainWallet : ShortenAddress.Format(_address); });

                // Removes the previously stored handler before adding the new one, so only one
                // handler updates the labels.
                Player.LocalPlayer.OnDomainWalletChanged -= _onDomainWalletChanged;
                Player.LocalPlayer.OnDomainWalletChanged += _onDomainWalletChanged = (domain) =>
                {
                    string value = !string.IsNullOrEmpty(domain) ? domain.Split('.')[0] : ShortenAddress.Format(_address);

                    foreach (var address in addressTexts)
                    {
                        address.text = value;
                    }
                };

                await AmberManager.Instance.FetchAmberAsync(_address);
                CreateMatchLogic.Instance?.SetupEnable();

                // Runs last, once the address, Amber data and match setup are in place.
                await Player.LocalPlayer.WaitForCastleSyncAndReconnect(_address);            
            }
            else
            {
                if (MatchLoader.Instance != null)
                {
                    StartCoroutine(MatchLoader.Instance.LoadLobbyReplacingCurrent());
                }

                buttonConnect?.SetActive(true);
            }

            wallet = null;
        }
        catch (Exception ex)
        {
            Debug.LogError("Failed auto connect wallet: " + ex.Message);
        }
    }

    /// <summary>
    /// Finishes an email/password login once the wallet connects. A missing profile, or one whose
    /// lowercase address differs from the wallet's, leads straight to Logout. Otherwise it fills
    /// balances and labels, fetches Amber, sets the castle skin and closes the lobby menu. It ends
    /// by waiting on the castle sync.
    /// </summary>
    private async void ConnectWallet(Thirdweb.Unity.WalletOptions options)
    {
        var wallet = await Thirdweb.Unity.ThirdwebManager.Instance.ConnectWallet(options);

        _address = await wallet.GetAddress();

        var profile = await ProfileService.GetProfileAsync();
        if (profile != null)
        {
            if (profile.walletAddress != _address.ToLower())
            {
                Logout();
                return;
            }

            // Reads the balance on chain 137, the chain the wallet options were built with.
            var balance = await Thirdweb.ThirdwebExtensions.GetBalance(wallet: wallet, chainId: 137);
            var balancePol = balance.ToString().ToEth(4, true);
            balanceTexts.ForEach(t => { t.text = balancePol; });
            addressTexts.ForEach(t => { t.text = ShortenAddress.Format(_address); });

            onConnected?.Invoke(_address);
            await AmberManager.Instance.FetchAmberAsync(_address);

            Player.LocalPlayer.CmdSetCastleSkin(profile.selectedCastle);

            Debug.Log($"Wallet is {_address}, balance POL is {balancePol}, Profile was loaded for {profile.email}");
        }
        else
        {
            Logout();
            return;
        }

        CreateMatchLogic.Instance?.SetupEnable();

        Player.LocalPlayer.OnDomainWalletChanged -= _onDomainWalletChanged;
        Player.LocalPlayer.OnDomainWalletChanged += _onDomainWalletChanged = (domain) =>
        {
            string value = !string.IsNullOrEmpty(domain) ? domain.Split('.')[0] : ShortenAddress.Format(_address);

            foreach (var address in addressTexts)
            {
                address.text = value;
            }
        };

        var lobbyMenusController = GameObject.Find("LobbyUI")?.GetComponent<GameMenuController>();
        if (lobbyMenusController) lobbyMenusController.ToggleHideMenu();

        await Player.LocalPlayer.WaitForCastleSyncAndReconnect(_address);
    }

    /// <summary>
    /// Starts a guest session with Thirdweb's Guest auth provider. No server tokens are involved,
    /// so none are written to PlayerPrefs.
    /// </summary>
    public void ConnectGuest()
    {
        var inAppWalletOptions = new InAppWalletOptions(authprovider: Thirdweb.AuthProvider.Guest);
        var walletOptions = new Thirdweb.Unity.WalletOptions(provider: Thirdweb.Unity.WalletProvider.InAppWallet, chainId: 137, inAppWalletOptions: inAppWalletOptions);

        ConnectGuestWallet(walletOptions);
    }

    /// <summary>
    /// Connects the guest wallet and fills the balance and address labels. It marks the player as a
    /// guest on the server, with castle skin -1. It also sets IsGuestWallet to 1, which
    /// AutoConnectWallet reads on the next start.
    /// </summary>
    private async void ConnectGuestWallet(Thirdweb.Unity.WalletOptions options)
    {
        try
        {
            onConnectionRequested?.Invoke();

            var wallet = await Thirdweb.Unity.ThirdwebManager.Instance.ConnectWallet(options);

            _address = await wallet.GetAddress();

            var balance = await Thirdweb.ThirdwebExtensions.GetBalance(wallet: wallet, chainId: 137);
            var balancePol = balance.ToString().ToEth(4, true);
            balanceTexts.ForEach(t => { t.text = balancePol; });
            addressTexts.ForEach(t => { t.text = ShortenAddress.Format(_address); });

            onConnected?.Invoke(_address);
            await AmberManager.Instance.FetchAmberAsync(_address);

            Player.LocalPlayer.CmdSetCastleSkin(-1);
            Player.LocalPlayer.CmdSetupGuestAccount(true);

            PlayerPrefs.SetInt("IsGuestWallet", 1);

            CreateMatchLogic.Instance?.SetupEnable();

            var lobbyMenusController = GameObject.Find("LobbyUI")?.GetComponent<GameMenuController>();
            if (lobbyMenusController) lobbyMenusController.ToggleHideMenu();

            await Player.LocalPlayer.WaitForCastleSyncAndReconnect(_address);
        }
        catch (Exception ex)
        {
            Debug.LogError("Failed to connect guest wallet: " + ex.Message);
        }
    }
    #endregion

    #region Disconnect Wallet
    /// <summary>
    /// Tears down the session in order: the cached profile, the address, the Thirdweb wallet and
    /// the active-wallet slot, the match session, the server-side connection and the castle state.
    /// The stored tokens go last. An exception stops the sequence at that point and is only logged.
    /// </summary>
    private async void Disconnect()
    {
        try
        {
            ThirdwebDebug.Log($"Disconnecting...");
            ProfileService.ClearCachedProfile();
            _address = null;
            var wallet = ThirdwebManager.Instance.GetActiveWallet();
            if (wallet != null)
            {
                await wallet.Disconnect();
            }
            ThirdwebManager.Instance.SetActiveWallet(null);
            CreateMatchLogic.Instance?.ClearSessionForCurrentUser();
            Player.LocalPlayer.CmdHandleDisconnectConnection();
            Player.LocalPlayer.CmdSetCastleSkin((int)CastleState.Offline);

            HandleLogoutAndDisconnect();
        }
        catch (Exception ex)
        {
            ThirdwebDebug.LogError("Failed to disconnect: " + ex.Message);
        }                
    }

    /// <summary>
    /// Asks the server to revoke the refresh token, then always cleans up in finally. That block
    /// still runs when no token is stored and the method returns early. So the guest flag is reset,
    /// the lobby goes to its main page, and Disconnect runs on every path.
    /// </summary>
    public async void Logout()
    {
        try
        {
            var refreshToken = PlayerPrefs.GetString("refresh_token", null);

            if (string.IsNullOrEmpty(refreshToken))
            {
                Debug.Log("[LogoutAccountAsync] No refresh token found in PlayerPrefs.");
                return;
            }

            var logoutResponse = await LoginService.LogoutAccountAsync(refreshToken);

            if (logoutResponse.HasError)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(logoutResponse.error));
                return;
            }

            if (logoutResponse.HasMessage)
            {
                if (logoutResponse.statusCode == 500)
                {
                    NotificationManager.ShowNotification(logoutResponse.message);
                }

                Debug.Log($"Message from server: {logoutResponse.message}");
                return;
            }

            if (logoutResponse.HasSuccess)
            {
                NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(logoutResponse.success));
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[Logout] Exception during logout: " + ex.Message);
        }
        finally
        {
            var lobbyMenusController = GameObject.Find("LobbyUI")?.GetComponent<GameMenuController>();
            if (lobbyMenusController) lobbyMenusController.OpenMainPageAfterLogout();

            Player.LocalPlayer.CmdSetupGuestAccount(false);

            PlayerPrefs.SetInt("IsGuestWallet", 0);
            Disconnect();
        }
    }

    /// <summary>
    /// Fires onDisconnected, then deletes the auto-connect options and both tokens. A restart
    /// therefore neither reconnects the wallet nor reuses the old session.
    /// </summary>
    private void HandleLogoutAndDisconnect()
    {
        onDisconnected?.Invoke();

        PlayerPrefs.DeleteKey("ThirdwebAutoConnectOptions");
        PlayerPrefs.DeleteKey("access_token");
        PlayerPrefs.DeleteKey("refresh_token");
        // Writes the deletions to disk right away instead of waiting for PlayerPrefs to save on
        // quit.
        PlayerPrefs.Save();
    }
    #endregion

    /// <summary>
    /// Picks the active or disabled sprite for each tab. A tab without an Image component is
    /// skipped.
    /// </summary>
    private void UpdateTabIcons(bool isLoginActive, bool isRegisterActive)
    {
        // Update Login Tab Icon
        var loginImage = loginTab?.GetComponent<Image>();
        if (loginImage != null)
        {
            loginImage.sprite = isLoginActive ? loginActiveTab : loginDisabledTab;
        }

        // Update Register Tab Icon
        var registerImage = registerTab?.GetComponent<Image>();
        if (registerImage != null)
        {
            registerImage.sprite = isRegisterActive ? registerActiveTab : registerDisabledTab;
        }
    }

    /// <summary>
    /// Each label becomes white when active and grey otherwise. An unassigned label is skipped.
    /// </summary>
    private void UpdateLabelColors(bool isLoginActive, bool isRegisterActive)
    {
        if (loginLabel != null)
        {
            loginLabel.color = isLoginActive ? _activeColor : _inactiveColor;
        }

        if (registerLabel != null)
        {
            registerLabel.color = isRegisterActive ? _activeColor : _inactiveColor;
        }
    }

    /// <summary>
    /// Null checks let this run from OnDisable even when the login inputs are not assigned.
    /// </summary>
    private void ClearLoginFields()
    {
        if (loginEmailInput != null)
            loginEmailInput.text = string.Empty;

        if (loginPasswordInput != null)
            loginPasswordInput.text = string.Empty;
    }

    private void ClearRegisterFields()
    {
        if (registerEmailInput != null)
            registerEmailInput.text = string.Empty;

        if (registerPasswordInput != null)
            registerPasswordInput.text = string.Empty;

        if (registerConfirmPasswordInput != null)
            registerConfirmPasswordInput.text = string.Empty;
    }

    #region WalletButtons
    /// <summary>
    /// Raises onTransferAmber before the dialog opens, so listeners can react before the Amber
    /// transfer panel shows.
    /// </summary>
    public void TransferWalletPanel()
    {
        onTransferAmber.Invoke();
        DialogManager.Instance.ShowTransferAmberPanel();
    }

    /// <summary>
    /// Uses the same onTransferAmber event as TransferWalletPanel, then opens the Matic transfer
    /// panel.
    /// </summary>
    public void TransferMaticPanel()
    {
        onTransferAmber.Invoke();
        DialogManager.Instance.ShowTransferMaticPanel();
    }

    /// <summary>
    /// Copies the full address kept from the last connect, not the shortened text shown in the
    /// labels.
    /// </summary>
    public void CopyAddress()
    {
        GUIUtility.systemCopyBuffer = _address;
        NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("copy-button-wallet-alert"));
    }

    /// <summary>
    /// Refreshes the balance through MaticManager rather than through balanceTexts. A failure is
    /// written to the console, and the success notification is then not shown.
    /// </summary>
    public async void ReloadPolBalance()
    {
        try
        {
            await MaticManager.Instance.FetchMaticAsync();
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("reload-button-wallet-alert"));
        }
        catch(Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
    #endregion
}
