/*
 * Drives a lobby menu whose buttons pop in and out with staggered DOTween scale animations, and
 * switches the lobby between the table view and panels opened through DialogManager. Start records
 * each button's scale, then collapses and deactivates it. The _isAnimating flag is set before a
 * show or hide sequence and cleared by the completion callback of the tween that finishes last, so
 * the guarded entry points ignore clicks while a sequence runs. Opening a panel hides the table,
 * collapses the menu and, once the last button has shrunk, swaps the menu button for the home
 * button. OpenCryptoMode reverses this and hides every panel.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;

public class GameMenuController : MonoBehaviour
{
    /// <summary>
    /// Seconds each button's scale tween lasts; the stagger between buttons is a separate fixed 0.1
    /// s delay per position.
    /// </summary>
    public float animationDuration = 0.3f;
    public Vector3 hiddenScale = Vector3.zero;
    [Header("Link for Achievement UI")]
    [SerializeField] private CanvasGroup detailsLobbyObject;

    [Header("Main Buttons")] public GameObject[] buttons;

    public bool isMenuOpen = false;

    [Header("Tables")] public GameObject cryptoTable;

    [Header("Home Button (External)")] public GameObject menuButton;
    public GameObject homeButton;

    /// <summary>
    /// Scale each button had at Start, used by ShowMenu as the grow target; indexed like buttons.
    /// </summary>
    private Vector3[] _originalScales;
    /// <summary>
    /// True from the start of a show or hide sequence until its last-finishing tween clears it;
    /// public openers return early while it is set.
    /// </summary>
    private bool _isAnimating = false;

    private void Start()
    {
        // Scales are captured before collapsing, because collapsing overwrites localScale and the
        // original size would be lost.
        _originalScales = new Vector3[buttons.Length];
        for (var i = 0; i < buttons.Length; i++) {
            _originalScales[i] = buttons[i].transform.localScale;
            buttons[i].transform.localScale = hiddenScale;
            buttons[i].SetActive(false);
        }

        cryptoTable.SetActive(true);
        homeButton.SetActive(false);

        ToggleDetailsLobbyObject(true);
    }

    public void ToggleMenu() {
        if (_isAnimating) return;
        _isAnimating = true;

        // With fewer than three buttons nothing animates, so the flag is cleared here or every
        // later toggle would be ignored.
        if (buttons.Length < 3) {
            _isAnimating = false;
            return;
        }

        if (isMenuOpen)
            HideMenu();
        else
            ShowMenu();
    }

    public void ToggleHideMenu() {
        // Same staggered collapse as HideMenu, but guarded by isMenuOpen instead of _isAnimating,
        // so it does nothing when the menu is already closed.
        if (isMenuOpen) {
            isMenuOpen = false;

            for (var i = buttons.Length - 1; i >= 0; i--) {
                var index = i;
                // Buttons collapse in reverse with delay (Length - i) * 0.1: with four buttons,
                // index 3 starts at 0.1 s and index 0 at 0.4 s, so index 0 ends last and its
                // callback clears the flag.
                buttons[i].transform.DOScale(hiddenScale, animationDuration)
                    .SetEase(Ease.InBack)
                    .SetDelay((buttons.Length - i) * 0.1f)
                    .OnComplete(() => {
                        buttons[index].SetActive(false);
                        if (index == 0) {
                            _isAnimating = false;
                        }
                    });
            }
        }
    }

    private void ShowMenu() {
        var profile = ProfileService.GetCachedProfile();
        isMenuOpen = true;

        for (var i = 0; i < buttons.Length; i++) {
            // The button at index 3 is shown only when a cached profile exists and has
            // referralProgress set; it is still tweened either way.
            if (i == 3) {
                buttons[i].SetActive(profile != null && profile.referralProgress);
            }
            else {
                buttons[i].SetActive(true);
            }
            
            var index = i;
            // Delay i * 0.1: with four buttons the last one starts at 0.3 s and ends at 0.3 s plus
            // animationDuration, so index Length - 1 finishes last and clears the flag.
            buttons[i].transform.DOScale(_originalScales[i], animationDuration)
                .SetEase(Ease.OutBack)
                .SetDelay(i * 0.1f)
                .OnComplete(() => {
                    if (index == buttons.Length - 1) {
                        _isAnimating = false;
                    }
                });
        }
    }

    /// <summary>
    /// Expects the caller to have already set _isAnimating, as ToggleMenu does.
    /// </summary>
    private void HideMenu() {
        isMenuOpen = false;

        for (var i = buttons.Length - 1; i >= 0; i--) {
            var index = i;
            buttons[i].transform.DOScale(hiddenScale, animationDuration)
                .SetEase(Ease.InBack)
                .SetDelay((buttons.Length - i) * 0.1f)
                .OnComplete(() => {
                    buttons[index].SetActive(false);
                    if (index == 0) {
                        _isAnimating = false;
                    }
                });
        }
    }

    /// <summary>
    /// Like HideMenu, but it sets the flag itself and runs the callback after index 0's tween, the
    /// last to finish, so the callback sees every button deactivated; a null callback is skipped.
    /// </summary>
    private void HideMenuAndRun(System.Action callback) {
        if (_isAnimating) return;
        _isAnimating = true;
        isMenuOpen = false;

        for (var i = buttons.Length - 1; i >= 0; i--) {
            var index = i;
            buttons[i].transform.DOScale(hiddenScale, animationDuration)
                .SetEase(Ease.InBack)
                .SetDelay((buttons.Length - i) * 0.1f)
                .OnComplete(() => {
                    buttons[index].SetActive(false);
                    if (index == 0) {
                        _isAnimating = false;
                        callback?.Invoke();
                    }
                });
        }
    }

    public void OpenTutorialPrefab() {
        if (_isAnimating) return;
        // The table and lobby details switch off at once; only the menu-to-home button swap waits
        // for the collapse to finish.
        cryptoTable.SetActive(false);
        ToggleDetailsLobbyObject(false);
        HideMenuAndRun(() => {
            menuButton.SetActive(false);
            homeButton.SetActive(true);
            DestroyReferrerPrefab();
        });
        // The tutorial panel is shown immediately, while the buttons are still collapsing.
        DialogManager.Instance?.ShowTutorialPanel();
    }

    private void DestroyTutorialPrefab() {
        DialogManager.Instance?.HideTutorialPanel();
    }

    public void OpenCryptoMode() {
        if (_isAnimating) return;
        // Restores the table and menu buttons, then hides every panel any opener may have shown.
        cryptoTable.SetActive(true);
        menuButton.SetActive(true);
        ShowMenu();
        homeButton.SetActive(false);

        DestroyProfilePrefab();
        DestroyTutorialPrefab();
        DestroyReferrerPrefab();
        DestroyAchievementPrefab();
        DialogManager.Instance?.HideAllPanels();
        ToggleDetailsLobbyObject(true);
    }

    public void OpenMainPageAfterLogout() {
        cryptoTable.SetActive(true);
        ToggleDetailsLobbyObject(true);
        DialogManager.Instance?.HideAllPanels();
        // The home-to-menu button swap happens one second later, in the coroutine below.
        StartCoroutine(WaitAndCloseMainPage());
    }

    private IEnumerator WaitAndCloseMainPage() {
        yield return new WaitForSeconds(1.0f);
        homeButton.SetActive(false);
        menuButton.SetActive(true);
    }

    public void OpenProfilePrefab() {
        if (_isAnimating) return;

        // Checks run in order: wallet connected, then not a guest, then a cached profile exists.
        // The first two show a localized notification; a missing profile returns silently with the
        // menu untouched.
        if (Player.LocalPlayer.walletName == string.Empty) {
            var alertMessage = LocalizationManager.Instance.GetLocalizedValue("player-notification-connect-wallet");
            NotificationManager.ShowNotification(alertMessage);
            return;
        }

        if (Player.LocalPlayer.guestAccount) {
            var alertMessage = LocalizationManager.Instance.GetLocalizedValue("player-notification-guest-error");
            NotificationManager.ShowNotification(alertMessage);
            return;
        }

        if (ProfileService.GetCachedProfile() == null) return;
        cryptoTable.SetActive(false);

        HideMenuAndRun(() => {
            menuButton.SetActive(false);
            homeButton.SetActive(true);
        });

        DialogManager.Instance?.ShowProfilePanel();
    }

    private void DestroyProfilePrefab() {
        DialogManager.Instance?.HideProfilePanel();
        ToggleDetailsLobbyObject(true);
    }

    /// <summary>
    /// Only the wallet is checked here; unlike the profile and achievement openers, guests and
    /// players without a cached profile get through.
    /// </summary>
    public void OpenReferrerPrefab() {
        if (_isAnimating) return;

        if (Player.LocalPlayer.walletName == string.Empty) {
            var alertMessage = LocalizationManager.Instance.GetLocalizedValue("player-notification-connect-wallet");
            NotificationManager.ShowNotification(alertMessage);
            return;
        }

        cryptoTable.SetActive(false);
        ToggleDetailsLobbyObject(false);

        HideMenuAndRun(() => {
            menuButton.SetActive(false);
            homeButton.SetActive(true);
        });

        DialogManager.Instance?.ShowReferrerPanel();
    }

    private void DestroyReferrerPrefab() {
        DialogManager.Instance?.HideReferrerPanel();
    }

    public void OpenSocialNetworkPrefab() {
        // Opens the panel on top of the current view without touching the menu, the table or the
        // animation flag.
        DialogManager.Instance.ShowSocialNetworkPanel();
    }

    public void OpenAchievementPrefab() {
        if (_isAnimating) return;

        if (Player.LocalPlayer.walletName == string.Empty) {
            var alertMessage = LocalizationManager.Instance.GetLocalizedValue("player-notification-connect-wallet");
            NotificationManager.ShowNotification(alertMessage);
            return;
        }
        
        if (Player.LocalPlayer.guestAccount) {
            var alertMessage = LocalizationManager.Instance.GetLocalizedValue("player-notification-guest-error");
            NotificationManager.ShowNotification(alertMessage);
            return;
        }

        // A missing cached profile stops the opener before any UI changes.
        if (ProfileService.GetCachedProfile() == null) return;

        ToggleDetailsLobbyObject(false);
        cryptoTable.SetActive(false);

        HideMenuAndRun(() => {
            menuButton.SetActive(false);
            homeButton.SetActive(true);
        });
        DialogManager.Instance?.ShowAchievementPanel();
    }

    private void DestroyAchievementPrefab() {
        DialogManager.Instance?.HideAchievementPanel();
        ToggleDetailsLobbyObject(true);
    }

    private void ToggleDetailsLobbyObject(bool show) {
    }
}
