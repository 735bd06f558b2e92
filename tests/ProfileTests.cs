// The profile, referrals, achievements and game history (J14-J17) through the panels DialogManager opens (ProfileTable,
// ReferralTable with TaskListManager, AchievementsManager, MoreLastGamesForm) as the host builds them, on data made through
// the game's services and the chain the way the game makes it: account A refers account B, A beats B in a battle of 40,
// draws one of 25 that B made, and cancels one of 10 nobody joined; the operator settles the battles (/endGame).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Model;
using Thirdweb;
using Thirdweb.Examples;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class ProfileTests
{
    /// <summary>
    /// Every account the tests register shares this password. It is used both to verify and to log
    /// in.
    /// </summary>
    const string Password = "castle-pw";
    /// <summary>
    /// One Amber is 10^18 base units. Bets are multiplied by it, so a bet of 40 approves 40·10^18,
    /// and Amber / 10 is the 10^17 sent with each game call.
    /// </summary>
    static readonly BigInteger Amber = BigInteger.Pow(10, 18);

    /// <summary>
    /// Holds what LogIn gathers for one account. Data hands these back so tests can compare panel
    /// texts with the account's own values.
    /// </summary>
    class User
    {
        public string Email, Address;
        public IThirdwebWallet Wallet;
        public ProfileResponse Profile;
    }

    /// <summary>
    /// GetField gives null for an unknown name, so a wrong field name ends in a
    /// NullReferenceException.
    /// </summary>
    internal static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    static string Text(object target, string field) => Get<TMP_Text>(target, field).text;

    static string L(string key) => LocalizationManager.Instance.GetLocalizedValue(key);

    /// <summary>
    /// Reads one text per direct child row of the container, in sibling order. Transform.Find
    /// returns null when a row lacks the named child, and that fails here.
    /// </summary>
    static string[] Texts(Transform container, string name) =>
        container.Cast<Transform>().Select(row => row.Find(name).GetComponent<TMP_Text>().text).ToArray();

    static void Lobby()
    {
        Harness.Start();
        // Harness.Start runs without batch mode here, since the panels are drawn. The wait allows
        // up to 600 s for the Lobby scene and a local player, and one more second of frames lets
        // the lobby settle.
        Harness.Until(() => SceneManager.GetActiveScene().name == "Lobby" && Player.LocalPlayer != null, 600f);
        Harness.Frames(1f);
    }

    // A registered account, confirmed by the code the back end mailed (printed on its console).
    static string Register(string referrer = "")
    {
        // Twelve hex digits of a new GUID make each email unique, so repeated runs never register
        // the same account twice.
        string email = "p" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@mail.test";
        var console = Console.Out;
        var mail = new StringWriter();
        Console.SetOut(mail);
        // The console is swapped only around registration and put back in finally, so the mailed
        // code is read from that span alone.
        try { Assert.True(Harness.Run(LoginService.RegisterUserAsync(email, Password, referrer)).HasSuccess); }
        finally { Console.SetOut(console); }
        // If no six-digit code was printed, Groups[1].Value is empty, and the verify assertion
        // below then fails.
        string code = Regex.Match(mail.ToString(), @"verification code is (\d{6})").Groups[1].Value;
        Assert.True(Harness.Run(LoginService.VerifyPinCodeAsync(email, Password, code)).HasSuccess);
        return email;
    }

    // As LoginWalletManager logs in: the tokens kept, the in-app wallet connected by the verification token, the profile
    // (then cached) and the Amber balance fetched.
    static User LogIn(string email)
    {
        // The tokens go into PlayerPrefs, so each later LogIn replaces them and leaves that
        // account logged in.
        var tokens = Harness.Run(TokenService.GetTokenFromServerAsync(email, Password)).payload;
        PlayerPrefs.SetString("access_token", tokens.accessToken);
        PlayerPrefs.SetString("refresh_token", tokens.refreshToken);
        // The access token from the verify call becomes the JWT of the in-app wallet on chain 137.
        // Every account therefore gets a wallet address tied to its login.
        string payload = Harness.Run(TokenService.VerifyAccessTokenAsync(tokens.accessToken)).payload.accessToken;
        var options = new WalletOptions(WalletProvider.InAppWallet, 137, new InAppWalletOptions(authprovider: AuthProvider.AuthEndpoint, jwtOrPayload: payload));
        var user = new User { Email = email, Wallet = Harness.Run(ThirdwebManager.Instance.ConnectWallet(options)) };
        user.Address = Harness.Run(user.Wallet.GetAddress());
        user.Profile = Harness.Run(ProfileService.GetProfileAsync());
        Harness.Run(AmberManager.Instance.FetchAmberAsync(user.Address));
        return user;
    }

    // As NewGame and JoinGame do: approve the bet to the battle contract, then createGame(bet) or joinGame(id) with 0.1 POL.
    static void Bet(User user, string method, int bet, BigInteger arg)
    {
        var amber = Harness.Run(ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.amberContract, 137));
        // The approval covers exactly the stake, bet·10^18, for the battle contract, and comes
        // before the createGame or joinGame call.
        Harness.Run(ThirdwebContract.Write(user.Wallet, amber, "approve", BigInteger.Zero, EnvironmentManager.Current.battleContract, bet * Amber));
        Harness.Run(ThirdwebContract.Write(user.Wallet, Battle(), method, Amber / 10, arg));
    }

    static ThirdwebContract Battle() => Harness.Run(ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.battleContract, 137));

    static int Create(User user, int bet)
    {
        Bet(user, "createGame", bet, bet * Amber);
        // The new game's id is taken as the last entry of the creator's played games, so this
        // relies on that list ending with the newest game.
        return (int)Harness.Run(BattleContractService.GetAllPlayedGames(user.Address)).Last();
    }

    /// <summary>A refers B; A beats B at 40, draws B's game of 25 and cancels its own of 10 (spaced: a second apart, as the
    /// history dates are in seconds). A is logged in.</summary>
    static (User a, User b) Data(bool spaced = false)
    {
        Lobby();
        var a = LogIn(Register());
        var b = LogIn(Register(a.Profile.referralId));
        // A creates the game of 40 and B joins it. The operator then settles it with A's address
        // as winner.
        int won = Create(a, 40);
        Bet(b, "joinGame", 40, won);
        Assert.True(Harness.Run(OperatorService.SendEndGameRequest(won, a.Address)));
        // With spaced set, each game ends at least a second after the last, so history sorted by
        // second-precision dates has a fixed order.
        if (spaced) Thread.Sleep(1100);
        int drawn = Create(b, 25);
        Bet(a, "joinGame", 25, drawn);
        Assert.True(Harness.Run(OperatorService.SendEndGameRequest(drawn, "0x0000000000000000000000000000000000000000")));
        if (spaced) Thread.Sleep(1100);
        // The game of 10 is created by A and cancelled at once, before anyone joins.
        Harness.Run(ThirdwebContract.Write(a.Wallet, Battle(), "cancelGame", BigInteger.Zero, new BigInteger(Create(a, 10))));
        // Logging A in again refreshes its cached profile after the games, and leaves A as the
        // logged-in account.
        return (LogIn(a.Email), b);
    }

    static ProfileTable Profile()
    {
        // Closing every panel first and waiting a tenth of a second makes the profile open afresh,
        // so values saved on opening are read again.
        DialogManager.Instance.HideAllPanels();
        Harness.Frames(0.1f);
        DialogManager.Instance.ShowProfilePanel();
        // The wait goes on until the table's main panel is active, not just present. A tenth of a
        // second more lets its texts be filled.
        Harness.Until(() => Object.FindObjectOfType<ProfileTable>() is { } t && Get<GameObject>(t, "mainPanel").activeSelf);
        Harness.Frames(0.1f);
        return Object.FindObjectOfType<ProfileTable>();
    }

    [Fact]
    public void TheProfileShowsTheAccountItsStatisticsBalancesTransactionsReferralsAndLastGames()
    {
        var (a, b) = Data();

        var table = Profile();

        Assert.Equal(ShortenAddress.Format(a.Address), Text(table, "walletNameText"));
        Assert.Equal(a.Email, Text(table, "emailText"));
        Assert.Equal(a.Profile.referralId, Text(table, "referralCodeText"));
        Assert.Equal(DateTime.Parse(a.Profile.createdAt).ToString("yyyy-MM-dd"), Text(table, "registerDateText"));
        Assert.Equal(("1", "1", "0"), (Text(table, "totalGamesWinText"), Text(table, "totalDrawGamesText"), Text(table, "totalLoseGamesText")));
        // Starting from 1000, minus 40, plus 72, minus 25, plus 25, minus 10, plus 10 gives 1032,
        // shown rounded as "1K".
        Assert.Equal("1K", Text(table, "totalAmberBalance")); // 1000 - 40 + 72 - 25 + 25 - 10 + 10
        Assert.Matches(@"^\d+\.\d+$", Text(table, "totalPolBalance"));
        // The profit shown is the payout minus the stake: 72 − 40 = 32.
        Assert.Equal("+32", Text(table, "totalPnlBalance")); // 72 won for a stake of 40
        // the last three chain games, newest first: the cancelled one refunded, the draw refunded, the win paid out
        var amounts = table.transform.Find("Main/Profiles/Transactions").Cast<Transform>()
            .Select(row => decimal.Parse(row.Find("Amount").GetComponent<TMP_Text>().text)).ToArray();
        // Each game gives two rows, the refund or payout and then the stake. Newest first, that is
        // 10 back for the cancel, 25 back for the draw, and 72 paid for the win.
        Assert.Equal(new[] { 10m, -10m, 25m, -25m, 72m, -40m }, amounts);
        // B, registered with A's code, is A's only referral, and no referral has reached the
        // crypto or NFT counts.
        Assert.Equal(("1", "0", "0"), (Text(table, "referralRegisteredText"), Text(table, "referralCryptoText"), Text(table, "referralNftText")));
        var games = Get<Transform>(table, "gameHistoryContainer").Cast<Transform>().ToArray();
        Assert.Equal(new[] { "cancelIcon", "drawIcon", "winnerIcon" }, games.Select(g => g.GetComponent<GameHistoryItem>().statusIcon.sprite.name));
        Assert.All(games, g => Assert.Equal(L("player-match-history-crypto"), g.Find("Details").GetComponent<TMP_Text>().text));
        Harness.Until(() => GameObject.Find("LobbyBackgroundObjects") == null, 3f); // faded out behind the profile
        // The castle shown must be the skin of the profile's selectedCastle, found in the display
        // manager's private database.
        var castle = Get<CastleSkinDatabase>(CastleDisplayManager.Instance, "castleSkinDatabase").GetCastleById(a.Profile.selectedCastle);
        Assert.Equal("Castle " + castle.castleName, table.transform.Find("Main/Profiles/Castle").GetChild(0).name);

        table.ShowMoreStatistic();
        // The statistics panel opens on agent games, where A has no wins. Choosing crypto switches
        // the header and shows the one win and one draw.
        Assert.Equal((L("player-statistics-agent"), "0"), (Text(table, "headerStatisticText"), Text(table, "winsText")));
        table.OnStatisticOptionClicked("crypto");
        Assert.Equal((L("player-statistics-amber"), "1", "1", "0"), (Text(table, "headerStatisticText"), Text(table, "winsText"), Text(table, "drawsText"), Text(table, "losesText")));
    }

    [Fact]
    public void HidingPersonalDataMasksItAndIsKeptForTheNextOpening()
    {
        var (a, _) = Data();
        var table = Profile();

        // Toggling masks the email and wallet with as many asterisks as the shown text has. Game
        // counts stay visible.
        table.OnToggleButtonClicked();

        Assert.Equal(new string('*', a.Email.Length), Text(table, "emailText"));
        Assert.Equal(new string('*', ShortenAddress.Format(a.Address).Length), Text(table, "walletNameText"));
        Assert.Equal("1", Text(table, "totalGamesWinText"));
        // The profile is reopened to check that the masked state carries over, this time on the
        // referral code.
        table = Profile();
        Assert.Equal(new string('*', a.Profile.referralId.Length), Text(table, "referralCodeText"));
        table.OnToggleButtonClicked();
        Assert.Equal(a.Email, Text(table, "emailText"));
        // Toggling back shows the data again and stores 0 under myPlayerDataHidden.
        Assert.Equal(0, PlayerPrefs.GetInt("myPlayerDataHidden"));
    }

    [Fact]
    public void WithTheChainOutOfReachTheProfileStillOpens()
    {
        Lobby();
        LogIn(Register());
        // CHAIN_URL is pointed at port 1 on localhost, where the test expects no service, and
        // finally restores it to the harness back end.
        Environment.SetEnvironmentVariable("CHAIN_URL", "http://127.0.0.1:1");
        try
        {
            var table = Profile();
            // Even with chain calls failing, the loader must be gone and the toggle icon set up.
            Assert.False(Get<GameObject>(table, "loaderPanel").activeSelf);
            Assert.Equal("hideSprite", table.toggleButtonImage.sprite.name); // the hidden-data setup ran
        }
        finally { Environment.SetEnvironmentVariable("CHAIN_URL", Harness.Backend()); }
    }

    [Fact]
    public void TheReferredPlayerClaimsAStepAndTheReferrerSeesItInTheSearchableListWithTheLink()
    {
        var (a, b) = Data();
        LogIn(b.Email);
        DialogManager.Instance.ShowReferrerPanel();
        // The wait ends when B's task list shows three active tasks, which means the basic step is
        // loaded.
        Harness.Until(() => TaskListManager.Instance != null && TaskListManager.Instance.taskListContainer.Cast<Transform>().Count(t => t.gameObject.activeSelf) == 3);
        var referral = Object.FindObjectOfType<ReferralTable>();
        Assert.Equal("basicGray", referral.basicStepImage.sprite.name);

        // NextButton finds the single active claim button. Pressing it claims the basic step and
        // colours its image.
        NextButton().onClick.Invoke();
        Harness.Until(() => referral.basicStepImage.sprite.name == "basicColored");
        Harness.Frames(0.5f);

        Assert.True(ProfileService.GetCachedProfile().trainingCompleted);
        // After the claim, the next step's two tasks are listed, and its win counter starts at 0
        // of 3.
        Assert.Equal(new[] { L("referral-task-win-agent-games"), L("referral-task-agent-status") }, Texts(TaskListManager.Instance.taskListContainer, "Text"));
        Assert.Equal("(0/3)", TaskListManager.Instance.taskListContainer.GetChild(0).Find("Counter/Text").GetComponent<TMP_Text>().text);

        LogIn(a.Email);
        var table = Profile();
        table.ShowMoreReferralHistoryPanel();
        var list = Get<Transform>(table, "moreHistoryStatisticsContainer");
        Harness.Until(() => list.gameObject.activeSelf);
        // Logged in as A again, the referral list counts one referral out of one.
        Assert.Equal("1 / 1", Text(table, "countOfTotalPlayersText"));
        var row = list.GetChild(0).GetComponent<MoreReferralItem>();
        // B's row shows its training step done and its AI-match step not yet done.
        Assert.Equal((ShortenAddress.Format(b.Address), "trainingActiveSprite", "aiMatchesInactiveSprite"),
            (row.walletAddressText.text, row.trainingIcon.sprite.name, row.aiMatchesIcon.sprite.name));

        var search = Get<TMP_InputField>(table, "searchInput");
        // Eight characters from the middle of B's address, upper-cased, still find B, so the
        // search does not depend on letter case.
        search.text = b.Address.Substring(10, 8).ToUpperInvariant();
        Harness.Frames(0.1f);
        Assert.Equal(new[] { ShortenAddress.Format(b.Address) }, Texts(list, "Wallet"));
        search.text = "0xnobody";
        Harness.Frames(0.1f);
        Assert.Empty(list.Cast<Transform>());

        table.OnGenerateReferralButtonClicked();
        // The link copied to the clipboard is the game's address with A's referral code added.
        Assert.Equal("https://game.example/?referral=" + a.Profile.referralId, GUIUtility.systemCopyBuffer);

        search.text = "";
        Harness.Frames(0.1f);
        // Clicking B's row, after the search is cleared, opens the game history form for B's
        // wallet.
        list.GetChild(0).GetComponent<MoreReferralItem>().OnPointerClick(null); // the referral's own games
        Harness.Until(() => Object.FindObjectOfType<MoreLastGamesForm>() is { } form && Text(form, "shortWalletText") == ShortenAddress.Format(b.Address));
    }

    static Button NextButton() => TaskListManager.Instance.taskListContainer.Cast<Transform>()
        .Select(t => t.Find("NextButton")).Single(n => n.gameObject.activeSelf).GetComponent<Button>();

    [Fact]
    public void AStepShowsItsTasksDoneOrNotAndOnlyTheCurrentStepCanBeClaimed()
    {
        var (_, b) = Data();
        LogIn(b.Email);
        // This flag marks the language task as done, and the first status icon below reads
        // completed because of it.
        PlayerPrefs.SetInt("localChangeLanguageCompleted", 1);
        DialogManager.Instance.ShowReferrerPanel();
        Harness.Until(() => TaskListManager.Instance != null && TaskListManager.Instance.taskListContainer.Cast<Transform>().Count(t => t.gameObject.activeSelf) == 3);
        var tasks = TaskListManager.Instance.taskListContainer;

        // Basic, the current step: the language was changed here, the tutorial not played, the status to claim
        Assert.Equal(new[] { "statusCompleted", "statusNotComplete", "statusNotComplete" },
            tasks.Cast<Transform>().Select(t => t.Find("StatusIcon").GetComponent<SpriteRenderer>().sprite.name));
        Assert.Equal(L("referral-task-basic-status"), NextButton().transform.parent.Find("Text").GetComponent<TMP_Text>().text);

        // Selecting a later step than B's current one lists its tasks with counters and hides
        // every claim button.
        Object.FindObjectOfType<ReferralTable>().OnStepSelected((int)StepType.Crypto);
        Harness.Frames(0.5f);

        // a later step is shown with its counter (crypto games played: B lost one and drew one) and nothing to claim
        Assert.Equal(new[] { L("referral-task-play-crypto-games"), L("referral-task-crypto-status") }, Texts(tasks, "Text"));
        // B played two crypto games, the loss of 40 and the draw of 25, out of the five the task
        // asks for.
        Assert.Equal("(2/5)", tasks.GetChild(0).Find("Counter/Text").GetComponent<TMP_Text>().text);
        Assert.All(tasks.Cast<Transform>(), t => Assert.False(t.Find("NextButton").gameObject.activeSelf));
        Assert.Equal("cryptoLogo", TaskListManager.Instance.stepLogo.sprite.name);
    }

    [Fact]
    public void TheReferralListSortsByRegisterAndCompletedDateWithTheUncompletedLastAndByMilestones()
    {
        Lobby();
        var a = LogIn(Register());
        var b = LogIn(Register(a.Profile.referralId));
        // The sleep puts C's registration at least a second after B's, so sorting by register date
        // has a fixed order.
        Thread.Sleep(1100);
        var c = LogIn(Register(a.Profile.referralId));
        // C is the logged-in account here, so all five steps are completed for C alone and B
        // completes none.
        foreach (var step in new[] { "training", "aiMatches", "freeMatches", "cryptoMatches", "rareNft" })
            Assert.NotNull(Harness.Run(ProfileService.CompleteStepAsync(step)));
        LogIn(a.Email);
        var table = Profile();
        table.ShowMoreReferralHistoryPanel();
        var list = Get<Transform>(table, "moreHistoryStatisticsContainer");
        Harness.Until(() => list.gameObject.activeSelf);
        // The local function waits a tenth of a second after each header click before reading the
        // wallet column.
        string[] Order() { Harness.Frames(0.1f); return Texts(list, "Wallet"); }
        string B = ShortenAddress.Format(b.Address), C = ShortenAddress.Format(c.Address);
        // The list opens in register order, oldest first.
        Assert.Equal(new[] { B, C }, Order());

        table.OnRegisterHeaderClick();
        // The first click on the register header sorts newest first and lights the descending
        // icon; the second click restores oldest first.
        Assert.Equal(new[] { C, B }, Order());
        Assert.Equal(("iconWhite", "iconGrey"), (table.registerDescIcon.sprite.name, table.registerAscIcon.sprite.name));
        table.OnRegisterHeaderClick();
        Assert.Equal(new[] { B, C }, Order());
        table.OnCompletedHeaderClick();
        Assert.Equal(new[] { C, B }, Order());
        Assert.Equal(("iconGrey", "iconGrey", "iconWhite"), (table.registerDescIcon.sprite.name, table.registerAscIcon.sprite.name, table.completedDescIcon.sprite.name));
        table.OnCompletedHeaderClick();
        // On both completed-date clicks C stays first, because B has no completion date and
        // uncompleted referrals are kept last in either direction.
        Assert.Equal(new[] { C, B }, Order());
        // C's row shows the completion date of the second referral in the statistics, that is C in
        // register order. B's row shows nothing.
        Assert.Equal(DateTime.Parse(Harness.Run(ProfileService.GetReferralsStatisticsAsync()).referrals[1].completedAt).ToString("yyyy-MM-dd"),
            list.GetChild(0).GetComponent<MoreReferralItem>().completedDateText.text);
        Assert.Equal("", list.GetChild(1).GetComponent<MoreReferralItem>().completedDateText.text);
        table.OnMilestoneHeaderClick(); // C has done the five steps, B none
        // The first milestone click puts the referral with more steps done first, and the second
        // reverses it.
        Assert.Equal(new[] { C, B }, Order());
        table.OnMilestoneHeaderClick();
        Assert.Equal(new[] { B, C }, Order());
        Assert.Equal(("iconGrey", "iconWhite", "iconGrey"), (table.milestoneDescIcon.sprite.name, table.milestoneAscIcon.sprite.name, table.completedAscIcon.sprite.name));
    }

    [Fact]
    public void AchievementsListTheStandardAndExtraOnesWithLevelAndProgress()
    {
        Data();
        DialogManager.Instance.ShowAchievementPanel();
        AchievementsManager manager = null;
        Transform Content() => Get<Transform>(manager, "contentRoot");
        // The loop both assigns the manager and waits until the panel has made rows, so Content()
        // can read its private root.
        Harness.Until(() => (manager = Object.FindObjectOfType<AchievementsManager>()) != null && Content().childCount > 0);

        Assert.Equal(new[] { "matchesPlayed", "matchesWon", "cryptoMatchesWon" }.Select(c => L("achievement-" + c + "-name")), Texts(Content(), "Name"));
        // A has a win and a draw, so every standard achievement is past its first of three levels.
        Assert.Equal(new[] { "2/3", "2/3", "2/3" }, Texts(Content(), "Level")); // a win and a draw: each past its first threshold
        Assert.Equal(("2/10", "4%"), (Texts(Content(), "Progress")[0], Texts(Content(), "AllTime")[0]));
        Assert.Equal("standardButtonColored", Get<Image>(manager, "standardButtonImage").sprite.name);

        manager.OnExtraButtonClicked();
        // The wait ends when the three rows are rebuilt from the extra list. Another 1.2 s of
        // frames passes before the row visuals are read.
        Harness.Until(() => Content().childCount == 3 && Content().GetChild(0).GetComponent<AchievementRow>().achRow.type == "extra");
        Harness.Frames(1.2f);

        var rows = Content().Cast<Transform>().Select(r => r.GetComponent<AchievementRow>()).ToArray();
        Assert.Equal(new[] { "2/3", "1/3", "1/3" }, Texts(Content(), "Level")); // one draw; no win of 100 Amber yet; no match metrics
        // The second extra row holds 40 of 100 Amber won, so its bar fills to 40 / 100 = 0.4.
        Assert.Equal(("40/100", "0.4%"), (Texts(Content(), "Progress")[1], Texts(Content(), "AllTime")[1]));
        Assert.Equal(0.4f, Get<Image>(rows[1], "progressCurrentLevelBar").fillAmount, 3);
        Assert.All(rows, r => Assert.Equal(new Color32(255, 91, 91, 255), (Color32)Get<Image>(r, "panelBackground").color));
        Assert.Equal(("standardButtonGray", "extraButtonColored"), (Get<Image>(manager, "standardButtonImage").sprite.name, Get<Image>(manager, "extraButtonImage").sprite.name));
    }

    [Fact]
    public void GameHistoryListsAModesGamesByDateEitherWayTheLastModeClickedAndAfterAFailedLoad()
    {
        var (a, b) = Data(spaced: true);
        Profile().ShowMoreLastGamesPanelForCurrentProfile();
        MoreLastGamesForm form = null;
        Harness.Until(() => (form = Object.FindObjectOfType<MoreLastGamesForm>()) != null && !Get<GameObject>(form, "loaderPanel").activeSelf);
        var list = Get<Transform>(form, "container");
        // The form opens on agent games, and A has none, so the list starts empty.
        Assert.Empty(list.Cast<Transform>()); // agent games first: none
        Assert.Equal(ShortenAddress.Format(a.Address.ToLower()), Text(form, "shortWalletText"));

        Get<Button[]>(form, "optionButtons")[2].onClick.Invoke();
        // The third mode button lists A's three chain games.
        Harness.Until(() => list.childCount == 3);

        string[] Status() => list.Cast<Transform>().Select(r => r.GetComponent<MoreLastGameItem>().statusIcon.sprite.name).ToArray();
        Assert.Equal(new[] { "cancelIcon", "drawIcon", "winnerIcon" }, Status());
        // Newest first, the stakes run from the cancelled game of 10 to the won game of 40. Index
        // and creator columns follow the same rows, with B as creator of the draw.
        Assert.Equal(new[] { "10", "25", "40" }, Texts(list, "Stake"));
        Assert.Equal(new[] { "1.", "2.", "3." }, Texts(list, "Index"));
        Assert.Equal(ShortenAddress.Format(b.Address), Texts(list, "Creator")[1]);

        // Clicking the date header reverses the order to oldest first and lights the ascending
        // icon.
        form.OnDateHeaderClick();
        Harness.Until(() => list.childCount == 3 && Status()[0] == "winnerIcon");
        Assert.Equal(new[] { "winnerIcon", "drawIcon", "cancelIcon" }, Status());
        Assert.Equal(("iconGrey", "iconWhite"), (Get<Image>(form, "descIcon").sprite.name, Get<Image>(form, "ascIcon").sprite.name));

        // a mode clicked while the last one still loads lists its own games
        Get<Button[]>(form, "optionButtons")[0].onClick.Invoke();
        // The second click comes while the first mode may still be loading, and the list must end
        // on the chain games of the last mode clicked.
        Get<Button[]>(form, "optionButtons")[2].onClick.Invoke();
        Harness.Until(() => list.childCount == 3 && Status()[0] == "cancelIcon");

        // after a load that failed (the back end out of reach) the modes still load
        form.Close();
        Harness.Frames(0.1f);
        string api = EnvironmentManager.Current.apiUrl;
        // The API address is pointed at a port expected to refuse, so the reopened form's first
        // load fails. The finally block restores the address before the mode is clicked again.
        EnvironmentManager.Current.apiUrl = "http://127.0.0.1:1";
        try
        {
            Object.FindObjectOfType<ProfileTable>().ShowMoreLastGamesPanelForCurrentProfile();
            Harness.Until(() => (form = Object.FindObjectOfType<MoreLastGamesForm>()) != null && !Get<GameObject>(form, "loaderPanel").activeSelf);
        }
        finally { EnvironmentManager.Current.apiUrl = api; }
        // The container is fetched again from the reopened form before the crypto mode is checked
        // to load after the failure.
        list = Get<Transform>(form, "container");
        Get<Button[]>(form, "optionButtons")[2].onClick.Invoke();
        Harness.Until(() => list.childCount == 3);
    }
}
