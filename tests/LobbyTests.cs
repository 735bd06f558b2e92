// The lobby's menus and panels (J20), languages (J36), castle skins (J18) and the match list (J19), driven through the
// game's own classes as the lobby's buttons call them; the other player is a second connection, as the host's `connect`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mirror;
using Model;
using Newtonsoft.Json.Linq;
using Thirdweb.Examples.Scripts.UI.Menu.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Match = Model.Match;
using MatchType = Model.MatchType;

/// <summary>
/// Drives the lobby through the game's own controllers and checks what the screens, the saved
/// preferences and the back end show afterwards. Each test starts the game with Harness.Start,
/// waits through Until for the lobby, then calls the handlers that the lobby's buttons call and
/// asserts on labels, panels and rows found in the scene. Small helpers find the menu controller, a
/// button's localized label and the panel parent, and reach private fields such as a localization
/// key, a spawn point or the match rows container through reflection. Opened swaps the debug log
/// sink while an action runs, to collect the addresses the game asked to open. Two-player cases
/// connect a second client with NetworkClient.ConnectAnother and drive it through its commands.
/// </summary>
public class LobbyTests
{
    /// <summary>
    /// Every wait in these tests hands Harness.Until the same 600-second limit.
    /// </summary>
    static void Until(Func<bool> condition) => Harness.Until(condition, 600f);
    static string Localized(string key) => LocalizationManager.Instance.GetLocalizedValue(key);
    static GameMenuController Menu => GameObject.Find("LobbyUI").GetComponent<GameMenuController>();
    /// <summary>
    /// Single throws unless exactly one localized text sits under a parent with the button's name
    /// outside the root named "Prefabs"; the true argument also counts inactive objects, so a
    /// hidden button still yields its label.
    /// </summary>
    static string Label(string button) => UnityEngine.Object.FindObjectsOfType<CustomLocalizedText>(true)
        .Single(l => l.transform.parent.name == button && l.transform.root.name != "Prefabs").GetComponent<TMP_Text>().text;
    static Transform PanelUI => UIManager.Instance.PanelUITransform;

    static void InTheLobby()
    {
        Harness.Start();
        // All three must exist together, because the tests call into the scene, the login manager
        // and the local player right after this returns.
        Until(() => SceneManager.GetActiveScene().name == "Lobby" && LoginWalletManager.Instance != null && Player.LocalPlayer != null);
        // Runs another half second of frames once they appear, before any test acts.
        Harness.Frames(0.5f);
    }

    /// <summary>What Application.OpenURL was asked to open while the action ran (its stand-in logs the address).</summary>
    static List<string> Opened(Action action)
    {
        var opened = new List<string>();
        // The previous sink is kept so that every log still reaches it, and the finally block puts
        // it back even when the action throws.
        var write = Debug.sink;
        // The prefix "[Application] OpenURL " is 22 characters long, so Substring(22) keeps only
        // the address; entries come in the order the opens were logged.
        Debug.sink = (type, text) => { write(type, text); if (text.StartsWith("[Application] OpenURL ")) opened.Add(text.Substring(22)); };
        try { action(); }
        finally { Debug.sink = write; }
        return opened;
    }

    // J36

    [Fact]
    public void ALanguageChosenInTheSettingsRelabelsTheLobbyMenuAndTheSettingsPanel()
    {
        InTheLobby();
        // ToggleMenu opens the lobby menu and OnToggleMenuHandler opens the settings panel, so
        // both sets of labels exist before the language changes.
        Menu.ToggleMenu();
        UnityEngine.Object.FindObjectOfType<MenuButton>().OnToggleMenuHandler();
        Harness.Frames(1f);
        var general = UnityEngine.Object.FindObjectOfType<GeneralSettings>();
        Assert.Equal(("Profile", "Save"), (Label("ProfileButton"), Label("SaveButton")));

        // Setting the dropdown's value does what a user's pick does; no frames run before the
        // asserts, so the language key, the labels already in the scene and the saved flag must
        // all change at once.
        general.languageDropdown.value = general.languageDropdown.options.FindIndex(o => o.text == "Deutsch");

        Assert.Equal("de", LocalizationManager.Instance.GetLanguageKey());
        Assert.Equal(("Profil", "Speichern", "Zum Vergrößern klicken"), (Label("ProfileButton"), Label("SaveButton"), Label("cardPreviewClick")));
        // The flag is read with a default of 0, so a 1 shows that the change was stored.
        Assert.Equal(1, PlayerPrefs.GetInt("localChangeLanguageCompleted", 0));
    }

    [Fact]
    public void EveryLanguageOfTheDropdownHoldsEveryLabelOfTheLobbyMenuAndTheSettingsPanel()
    {
        InTheLobby();
        UnityEngine.Object.FindObjectOfType<MenuButton>().OnToggleMenuHandler();
        var dropdown = UnityEngine.Object.FindObjectOfType<GeneralSettings>().languageDropdown;
        // Collects the key of every localized text under the lobby menu and the settings panel,
        // inactive ones included, by reading the private localizationKey field.
        var keys = Menu.GetComponentsInChildren<CustomLocalizedText>(true).Concat(UnityEngine.Object.FindObjectOfType<SettingsManager>().GetComponentsInChildren<CustomLocalizedText>(true))
            .Select(l => (string)typeof(CustomLocalizedText).GetField("localizationKey", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(l)).ToList();
        // Guards against an empty or tiny key list, which would let the empty check below pass
        // without testing anything.
        Assert.True(keys.Count > 25);

        var seen = new HashSet<string>();
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            dropdown.value = i;
            Assert.Empty(keys.Where(k => Localized(k) == k));
            // HashSet.Add returns false on a repeat, so two options that map to the same language
            // key fail with the option's name.
            Assert.True(seen.Add(LocalizationManager.Instance.GetLanguageKey()), dropdown.options[i].text + " is another option's language");
        }
    }

    [Fact]
    public void EnglishHoldsEveryKeyTheCodeAsksForAndAnUnknownKeyShowsItself()
    {
        InTheLobby();
        // The project root is the parent of Application.dataPath; the .cs files under src and
        // stubs/Backend are joined into one string.
        var root = Path.GetDirectoryName(Application.dataPath);
        var code = string.Join("\n", new[] { "src", "stubs/Backend" }
            .SelectMany(d => Directory.GetFiles(Path.Combine(root, d), "*.cs", SearchOption.AllDirectories)).Select(File.ReadAllText));
        // Takes a string literal passed as the first argument to one of the listed calls; it must
        // start with a lowercase letter, have at least two characters and end in a word character,
        // so GetLocalizedValue("tutorials.step15") yields tutorials.step15.
        var keys = Regex.Matches(code, @"\b(?:GetLocalizedValue|SetLocalizationKey|RpcNotificationRequest|SetTutorialStep|SetupTextMode|Ok|Error)\(\s*""([a-z][\w.-]*[\w])""")
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        // These two keys must be found, so a pattern that matched nothing could not pass the empty
        // check below.
        Assert.Contains("player-notification-guest-error", keys);
        Assert.Contains("tutorials.step15", keys);

        Assert.Empty(keys.Where(k => Localized(k) == k));
        Assert.Equal("no-such-key", Localized("no-such-key"));
    }

    [Fact]
    public void TheChosenLanguageIsKeptForTheNextStart()
    {
        InTheLobby();
        LocalizationManager.Instance.SetLanguage("es");

        // The restart keeps stored data, so only what SetLanguage stored can carry the Spanish
        // choice into the new lobby.
        Harness.Start(keepData: true);
        Until(() => SceneManager.GetActiveScene().name == "Lobby" && GameObject.Find("LobbyUI") != null);

        Assert.Equal("es", LocalizationManager.Instance.GetLanguageKey());
        // The label shows that the restored language also reached the texts built at startup.
        Assert.Equal("Perfil", Label("ProfileButton"));
    }

    // J20

    [Fact]
    public void TheMenuOpensItsButtonsAndTheCommunityPanelOpensTheLinks()
    {
        InTheLobby();
        Menu.ToggleMenu();
        Harness.Frames(1f);

        Assert.True(Menu.isMenuOpen);
        // GameObject.Find returns only active objects, so each of these buttons must be present
        // and active.
        Assert.All(new[] { "ProfileButton", "TutorialButton", "AchievementButton", "SocialButton" }, b => Assert.NotNull(GameObject.Find(b)));
        Assert.Null(GameObject.Find("ReferralButton")); // no referral programme without a profile

        Menu.OpenSocialNetworkPrefab();
        Until(() => UnityEngine.Object.FindObjectOfType<SocialMediaManager>() != null);
        var social = UnityEngine.Object.FindObjectOfType<SocialMediaManager>();
        // The social panel must be placed under the UIManager's panel parent.
        Assert.Equal(PanelUI, social.transform.parent);
        var opened = Opened(() => { social.OpenGameWebsite(); social.OpenTelegramGroup(); social.OpenDiscordServer(); });
        // The order must match the three calls in turn.
        Assert.Equal(new[] { "https://game-site.example/", "https://t.me/example_group", "https://discord.gg/exampleinvite" }, opened);

        social.CloseSocialMediaPanel();
        // A short run of frames lets the panel's removal take effect before the check.
        Harness.Frames(0.1f);
        Assert.Null(UnityEngine.Object.FindObjectOfType<SocialMediaManager>());
    }

    [Fact]
    public void TheSettingsPanelOpensThePrivacyPolicy()
    {
        InTheLobby();
        UnityEngine.Object.FindObjectOfType<MenuButton>().OnToggleMenuHandler();

        var opened = Opened(UnityEngine.Object.FindObjectOfType<SettingsManager>().OpenPrivacyPolicy);

        Assert.Equal(new[] { "https://game-studio.example/privacy" }, opened);
    }

    [Fact]
    public void TheTutorialPanelHidesTheMatchListUntilHome()
    {
        InTheLobby();
        Menu.ToggleMenu();
        Harness.Frames(1f);

        Menu.OpenTutorialPrefab();
        Harness.Frames(1f);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<TutorialTable>());
        // With the tutorial open, the match table and the menu button are hidden and the home
        // button is shown; OpenCryptoMode acts as the home step and reverses this.
        Assert.False(Menu.cryptoTable.activeSelf);
        Assert.True(Menu.homeButton.activeSelf);
        Assert.False(Menu.menuButton.activeSelf);

        Menu.OpenCryptoMode();
        Harness.Frames(1f);
        Assert.Null(UnityEngine.Object.FindObjectOfType<TutorialTable>());
        Assert.True(Menu.cryptoTable.activeSelf);
        Assert.False(Menu.homeButton.activeSelf);
    }

    [Fact]
    public void AGuestCannotOpenTheProfileOrTheAchievements()
    {
        InTheLobby();
        // A guest login; the wait ends once the local player has a wallet name.
        LoginWalletManager.Instance.ConnectGuest();
        Until(() => !string.IsNullOrEmpty(Player.LocalPlayer.walletName));

        Menu.OpenProfilePrefab();
        // The notice is read straight after the call with no frames in between, so it must be set
        // during the call.
        Assert.Equal(Localized("player-notification-guest-error"), AccountTests.Notification());
        Menu.OpenAchievementPrefab();
        Harness.Frames(0.5f);

        Assert.Null(UnityEngine.Object.FindObjectOfType<ProfileTable>());
        // Neither panel may open for a guest, and the match table stays visible.
        Assert.Null(UnityEngine.Object.FindObjectOfType<AchievementsManager>());
        Assert.True(Menu.cryptoTable.activeSelf);
    }

    [Fact]
    public void WithoutALoginTheMenuAsksToLogInFirst()
    {
        InTheLobby();

        // With no login at all, the referral entry gives the connect-wallet notice and no referral
        // table.
        Menu.OpenReferrerPrefab();
        Harness.Frames(0.5f);

        Assert.Equal(Localized("player-notification-connect-wallet"), AccountTests.Notification());
        Assert.Null(UnityEngine.Object.FindObjectOfType<ReferralTable>());
    }

    [Fact]
    public void OnTheLoginFormTabMovesToThePasswordAndEnterLogsIn()
    {
        AccountTests.Lobby();
        // Register leaves the login form filled in, so Enter alone can log in.
        AccountTests.Register(); // the login form is filled in
        var form = GameObject.Find("LoginForm");
        // Selection starts on Email, so that Tab has a field to move from.
        EventSystem.current.SetSelectedGameObject(form.transform.Find("Email").gameObject);

        InputAction.Press("<Keyboard>/tab");
        Assert.Equal("Password", EventSystem.current.currentSelectedGameObject.name);
        InputAction.Press("<Keyboard>/enter");

        // The login counts as done once the wallet name starts with 0x.
        Until(() => Player.LocalPlayer.walletName != null && Player.LocalPlayer.walletName.StartsWith("0x"));
    }

    [Fact]
    public void ANotificationCountsDownAndGoesAndANewerOneTakesItsPlace()
    {
        InTheLobby();
        NotificationManager.ShowNotification("first");
        // Two notices back to back: only the second's text remains, with a countdown that starts
        // at 3.
        NotificationManager.ShowNotification("second");
        Harness.Frames(0.1f);

        var shown = GameObject.Find("MenuManager").GetComponentsInChildren<TextMeshProUGUI>();
        // Texts in child order: the message, then the countdown.
        Assert.Equal(new[] { "second", "3" }, shown.Select(t => t.text));
        Harness.Frames(1.1f);
        // After 1.1 s the countdown reads 2; after another 2.1 s, 3.2 s in all, the notice is
        // gone.
        Assert.Equal("2", shown[1].text);
        Harness.Frames(2.1f);
        Assert.Null(AccountTests.Notification());
    }

    [Fact]
    public void NotificationsStillShowAfterTheLobbyIsLoadedAgain()
    {
        InTheLobby();
        // Leaves the lobby for the tutorial and loads it again, so notifications must still work
        // in a reloaded lobby.
        MatchLoader.Instance.StartCoroutine(MatchLoader.Instance.LoadTutorialReplacingCurrent());
        Until(() => SceneManager.GetActiveScene().name == "Tutorial");
        MatchLoader.Instance.StartCoroutine(MatchLoader.Instance.UnloadTutorialAndLoadLobby());
        Until(() => SceneManager.GetActiveScene().name == "Lobby" && GameObject.Find("LobbyUI") != null);

        NotificationManager.ShowNotification("hello");

        Assert.Equal("hello", AccountTests.Notification());
    }

    // J18

    const string Zero = "0x0000000000000000000000000000000000000000";
    static string Scene => SceneManager.GetActiveScene().name;
    /// <summary>
    /// Looked up on each access, so it finds the current panel after a scene change.
    /// </summary>
    static ModeSwitchAnimation Modes => UnityEngine.Object.FindObjectOfType<ModeSwitchAnimation>();

    /// <summary>The castle shown under a spawn point (its blank prefab is named "Castle name").</summary>
    static string CastleAt(Transform spawn) => spawn.Cast<Transform>().Select(t => t.name).SingleOrDefault();

    [Fact]
    public void AChosenCastleIsSavedShownInTheProfileAndInAMatch()
    {
        AccountTests.Lobby();
        var wallet = AccountTests.LogIn();
        Menu.OpenProfilePrefab();
        // The "is { } table" pattern binds table only when it is non-null; the private dataLoaded
        // flag is read through ProfileTests.Get.
        Until(() => UnityEngine.Object.FindObjectOfType<ProfileTable>() is { } table && ProfileTests.Get<bool>(table, "dataLoaded")); // its loader gone, as a user waits
        UnityEngine.Object.FindObjectOfType<ProfileTable>().SpawnPrefabCastle();
        Until(() => UnityEngine.Object.FindObjectOfType<CastleSelectionController>() != null);
        Assert.NotNull(GameObject.Find("CastleStone"));
        Assert.Null(GameObject.Find("CastleRoyal")); // the NFT castle is offered to its holder only

        // Invoking onClick runs the same listeners a click would.
        GameObject.Find("CastleForest").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Until(() => UnityEngine.Object.FindObjectOfType<CastleSelectionController>() == null);

        // Forest is castle 1; the NFT test shows Royal as 2, and ShowCastle(0) below gives Stone.
        Assert.Equal(1, (int)Player.LocalPlayer.myCastle);
        // Harness.Run waits for the lookup, which checks that the back end stored the choice.
        Assert.Equal(1, Harness.Run(ProfileService.GetSelectedCastlesAsync(wallet, Zero)).playerCastle);
        var preview = (Transform)typeof(CastleDisplayManager).GetField("spawnPoint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CastleDisplayManager.Instance);
        Assert.Equal("Castle Forest", CastleAt(preview));
        // The wait ends once the stone castle is what the spawn point holds.
        CastleDisplayManager.Instance.ShowCastle(0); // shown again over the castle on show: it takes its place
        Until(() => CastleAt(preview) == "Castle Stone");

        Menu.OpenCryptoMode();
        // On the mode panel: free mode picked, then create.
        Modes.SpawnPrefabAndSetupMode();
        Until(() => UnityEngine.Object.FindObjectOfType<PrefabChangeModeHandler>() != null);
        UnityEngine.Object.FindObjectOfType<PrefabChangeModeHandler>().SelectFree();
        Modes.OnCreateGameHandler();
        var other = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        other.NetworkwalletName = "0xbbbb000000000000000000000000000000000002";
        // The second connection gets a fixed wallet and castle 2, then finds the open free match.
        other.CmdSetCastleSkin(2); // the other player's saved castle, as its login sets it
        other.CmdFindOrCreateFreeMatch();
        Until(() => Scene == "Game" && CastleBattleDisplayManager.Instance != null);

        var castles = CastleBattleDisplayManager.Instance.transform;
        // Each side shows its own player's castle: Forest (1) for me and Royal (2) for the other.
        Until(() => CastleAt(castles.Find("PlayerCastle")) == "Castle Forest" && CastleAt(castles.Find("OpponentCastle")) == "Castle Royal");
    }

    [Fact]
    public void TheCastleNftsHolderIsOfferedTheNftCastleAndCanPickIt()
    {
        // a back end of its own, whose chain file gives castle NFT 0 to its first account's wallet (user 1's)
        var chain = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chain.json")));
        chain["accounts"]["0xabc3a47b8ad18b855c687d9ca2c6091ee7312db5"] = JObject.Parse("{'native':'10','amber':'1000','nft':{'0':'1'}}");
        var file = Path.GetTempFileName();
        File.WriteAllText(file, chain.ToString());
        // Port 0 lets the system choose a free port; the actual address is read from Urls after
        // the start.
        var backend = StandIn.Backend.BackendHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--CHAIN_FILE=" + file });
        backend.StartAsync().Wait();
        AccountTests.Lobby();
        // The game's API address and CHAIN_URL both point at the new back end; the finally block
        // sets CHAIN_URL back to Harness.Backend().
        EnvironmentManager.Current.apiUrl = backend.Urls.Single();
        Environment.SetEnvironmentVariable("CHAIN_URL", backend.Urls.Single());
        try
        {
            var wallet = AccountTests.LogIn();
            Menu.OpenProfilePrefab();
            // Waits for the NFT check before opening the selection, so the Royal castle is
            // offered.
            Until(() => CastleNftManager.Instance.HasNftCastle);
            UnityEngine.Object.FindObjectOfType<ProfileTable>().SpawnPrefabCastle();
            Until(() => GameObject.Find("CastleRoyal") != null);
            GameObject.Find("CastleRoyal").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Until(() => UnityEngine.Object.FindObjectOfType<CastleSelectionController>() == null);

            // Royal is castle 2, both on the player and in the back end.
            Assert.Equal(2, (int)Player.LocalPlayer.myCastle);
            Assert.Equal(2, Harness.Run(ProfileService.GetSelectedCastlesAsync(wallet, Zero)).playerCastle);
        }
        finally { Environment.SetEnvironmentVariable("CHAIN_URL", Harness.Backend()); }
    }

    // J19

    static Transform Rows => ((Transform)typeof(MatchTableManager).GetField("matchesContainer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(MatchTableManager.Instance));
    /// <summary>
    /// Single throws unless exactly one text under the row has the name.
    /// </summary>
    static string Text(Component row, string name) => row.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == name).text;
    /// <summary>
    /// activeSelf reads the button's own flag, whatever its parents' state.
    /// </summary>
    static bool Shown(Component row, string button) => row.transform.Find(button).gameObject.activeSelf;
    static string Online => OnlineUpdater.Instance.GetComponentInChildren<TextMeshProUGUI>().text;

    [Fact]
    public void TheListShowsAnotherAccountsFreeMatchWithItsCreatorsCastleAndTheOnlineCountAndItIsJoinedFromThere()
    {
        AccountTests.Lobby();
        var creator = AccountTests.LogIn();
        // Saves castle 1 (Forest) for the first account before it logs out.
        Harness.Run(ProfileService.SetCastleSkinAsync(1));
        LoginWalletManager.Instance.Logout();
        Until(() => Player.LocalPlayer.walletName == "");
        AccountTests.LogIn(); // a second account
        // Only this client's player is online here; the second connection raises the count to 2.
        Assert.Equal("1", Online);

        var other = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        // The other connection takes the creator's wallet, so the row shows the creator's
        // shortened address and saved castle.
        other.NetworkwalletName = creator;
        other.CmdFindOrCreateFreeMatch();
        Until(() => Rows.childCount == 1 && Rows.GetChild(0).GetComponent<MatchFreeRow>() != null);

        Assert.Equal("2", Online);
        var row = Rows.GetChild(0).GetComponent<MatchFreeRow>();
        // A free match shows "Free" as its id and 0 as its bet.
        Assert.Equal(("Free", ShortenAddress.Format(creator), "0"), (Text(row, "MatchId"), Text(row, "Creator"), Text(row, "Bet")));
        row.transform.Find("DetailsButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Until(() => UnityEngine.Object.FindObjectOfType<DetailsPlayerMatch>() != null);
        var details = UnityEngine.Object.FindObjectOfType<DetailsPlayerMatch>();
        Assert.Equal(PanelUI, details.transform.parent);
        // Waits until the loader is hidden and the creator's Forest castle is shown.
        Until(() => !details.transform.Find("Loading").gameObject.activeSelf && CastleAt(details.transform.Find("Castles/PlayerCastle")) == "Castle Forest");
        // A fresh account has no wins, draws or losses.
        Assert.Equal((ShortenAddress.Format(creator), "0", "0", "0"), (Text(details, "Player"), Text(details, "Wins"), Text(details, "Draws"), Text(details, "Losses")));
        Assert.True(details.joinMatchButton.gameObject.activeSelf && details.joinMatchButton.interactable);
        details.ClosePrefab();

        // Cancelling removes the row; a second search opens a new match to join.
        other.CmdCancelFreeMatch();
        Until(() => Rows.childCount == 0);

        // opened again, it is joined from its details
        other.CmdFindOrCreateFreeMatch();
        Until(() => Rows.childCount == 1);
        Rows.GetChild(0).Find("DetailsButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // Waits for the join button to become interactable, then lets a few more frames pass
        // before clicking it.
        Until(() => UnityEngine.Object.FindObjectOfType<DetailsPlayerMatch>()?.joinMatchButton.interactable == true);
        Harness.Frames(0.2f);
        UnityEngine.Object.FindObjectOfType<DetailsPlayerMatch>().joinMatchButton.onClick.Invoke();
        Until(() => Scene == "Game");
    }

    static Match NewMatch(MatchType type, string bet, params string[] wallets)
    {
        // The first wallet is the creator; the "N" format gives 32 hex digits with no hyphens.
        var match = new Match(Guid.NewGuid().ToString("N"), bet, wallets[0], type);
        foreach (var wallet in wallets.Skip(1)) match.wallets.Add(new WalletEntry(wallet));
        // Full only with two wallets: NewMatch(type, bet, Other, Third) is full, NewMatch(type,
        // bet, me) is open.
        match.matchFull = wallets.Length == 2;
        return match;
    }

    [Fact]
    public void EachMatchGetsTheRowAndButtonsOfItsState()
    {
        InTheLobby();
        LoginWalletManager.Instance.ConnectGuest();
        Until(() => !string.IsNullOrEmpty(Player.LocalPlayer.walletName));
        var me = Player.LocalPlayer.walletName;
        // Waits for the server's list first, so it cannot overwrite the table set below.
        Harness.Frames(2f); // the server's list after the login (empty) has come
        const string Other = "0xbbbb000000000000000000000000000000000002", Third = "0xcccc000000000000000000000000000000000003";
        var finished = NewMatch(MatchType.Crypto, "50", Other, Third);
        finished.matchFinished = true;

        // The six matches are handed straight to the table, in this order, without going through
        // the server.
        MatchTableManager.Instance.UpdateMatchTable(new List<Match> { NewMatch(MatchType.Free, "0", Other), NewMatch(MatchType.Free, "0", Other, Third),
            NewMatch(MatchType.Crypto, "100", me), NewMatch(MatchType.Crypto, "200", Other), NewMatch(MatchType.Crypto, "300", Other, Third), finished });
        Harness.Frames(0.1f);

        var rows = Rows.Cast<Transform>().ToList();
        Assert.Equal(6, rows.Count);
        // The open free match gets a MatchFreeRow; the full free match and the crypto matches get
        // a MatchRow.
        Assert.NotNull(rows[0].GetComponent<MatchFreeRow>());
        Assert.All(rows.Skip(1), r => Assert.NotNull(r.GetComponent<MatchRow>()));
        // Rows keep the input order; a bet of 0 is written as Free for the comparison.
        Assert.Equal(new[] { "Free", "Free", "100", "200", "300", "50" }, rows.Select(r => Text(r, "Bet") == "0" ? "Free" : Text(r, "Bet")));
        string Buttons(Transform r) => string.Join(",", new[] { "JoinButton", "CancelButton", "InmatchButton", "FinishedButton" }.Where(b => Shown(r, b)));
        // Full free, mine open, other's open, full, finished: in match, cancel, join, in match,
        // finished.
        Assert.Equal(new[] { "InmatchButton", "CancelButton", "JoinButton", "InmatchButton", "FinishedButton" }, rows.Skip(1).Select(Buttons));
        // The full free match's row still shows "Free" as its id.
        Assert.Equal("Free", Text(rows[1], "MatchId"));
    }
}
