// The wallet and the bet match from the lobby (J31-J33, J29), through the game's own classes: the wallet panel's balances
// and gas price, the Amber and POL transfer panels, the create-game panel (NewGame), the match rows and the panel that asks
// to join (MatchRow, DetailsPlayerMatch), the waiting panel (MatchRequestTimer), the creator's request rows (RequestRow),
// the join on chain (JoinGame), the cancel (CancelGame) and the settlement of the bet by the game server (MatchMaker).
// The local player is a guest; the other player is a second connection whose wallet (another guest wallet) acts on the
// chain as NewGame does. Every new wallet opens with the chain's default balances (stubs/Backend/chain.json: 10 POL,
// 1000 Amber).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Reflection;
using Mirror;
using Model;
using Newtonsoft.Json.Linq;
using Thirdweb;
using Thirdweb.Examples;
using Thirdweb.Examples.Scripts.Smartcontract;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// xUnit makes a new instance for each test, so me, other and otherWallet are set afresh by
/// InTheLobbyAsAGuest and OtherPlayer in every test.
/// </summary>
public class WalletTests
{
    /// <summary>
    /// 10^18 base units per whole token. It is used for POL amounts too: Amber / 10 is the 0.1 POL
    /// fee and Amber / 2 is 0.5 POL.
    /// </summary>
    static readonly BigInteger Amber = BigInteger.Pow(10, 18);
    /// <summary>
    /// Passed as the second argument of OperatorService.SendEndGameRequest when a test ends the
    /// games it left open.
    /// </summary>
    const string Zero = "0x0000000000000000000000000000000000000000";

    Player me, other;
    IThirdwebWallet otherWallet;

    /// <summary>
    /// Every wallet wait allows 600 game seconds, because the chain, backend and game server answer
    /// in real time.
    /// </summary>
    static void Until(Func<bool> condition) => Harness.Until(condition, 600f);
    static string Localized(string key) => LocalizationManager.Instance.GetLocalizedValue(key);

    /// <summary>
    /// GetField looks only at fields declared on the runtime type, public or not. A missing name
    /// gives null, and the cast then throws.
    /// </summary>
    static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

    /// <summary>
    /// Null while MenuManager or its Text_Description is absent, so polls treat null as "nothing
    /// shown yet".
    /// </summary>
    static string Notification() =>
        GameObject.Find("MenuManager")?.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(t => t.name == "Text_Description")?.text;

    static string Address(IThirdwebWallet wallet) => Harness.Run(wallet.GetAddress());

    /// <summary>A balance on the chain, read from its stand-in: native POL, or Amber.</summary>
    static BigInteger Balance(string address, bool amber)
    {
        using var http = new HttpClient();
        var url = Harness.Backend() + "/chain/balance/" + address + (amber ? "?token=" + EnvironmentManager.Current.amberContract : "");
        return BigInteger.Parse((string)JObject.Parse(Harness.Run(http.GetStringAsync(url)))["balance"]);
    }

    /// <summary>
    /// The first entry of MaticManager's private balanceTexts is read as the POL balance on screen.
    /// </summary>
    static string PolShown => Field<System.Collections.Generic.List<TMP_Text>>(MaticManager.Instance, "balanceTexts")[0].text;
    static string AmberShown => Field<TextMeshProUGUI>(AmberManager.Instance, "amberCoin").text;

    /// <summary>The lobby, logged in as a guest.</summary>
    void InTheLobbyAsAGuest()
    {
        // Waits for the Lobby scene, LoginWalletManager and the local player, then connects a
        // guest. The wallet is ready once walletName is set and a positive Amber balance has
        // loaded.
        Harness.Start();
        Until(() => SceneManager.GetActiveScene().name == "Lobby" && LoginWalletManager.Instance != null && Player.LocalPlayer != null);
        me = Player.LocalPlayer;
        LoginWalletManager.Instance.ConnectGuest();
        Until(() => !string.IsNullOrEmpty(me.walletName) && AmberManager.Instance.GetAmberBalance() > 0);
    }

    /// <summary>The other player: a second connection with a guest wallet of its own (this client's wallet stays active).</summary>
    void OtherPlayer()
    {
        // The current wallet is kept, so SetActiveWallet can put it back after a second in-app
        // guest wallet on chain 137 is connected with its own fresh storage directory.
        var mine = ThirdwebManager.Instance.GetActiveWallet();
        var options = new WalletOptions(WalletProvider.InAppWallet, 137, new InAppWalletOptions(authprovider: AuthProvider.Guest,
            storageDirectoryPath: Path.Combine(Application.persistentDataPath, Guid.NewGuid().ToString("N"))));
        otherWallet = Harness.Run(ThirdwebManager.Instance.ConnectWallet(options));
        ThirdwebManager.Instance.SetActiveWallet(mine);
        // A second network connection gives the other Player. Its wallet name is set to the other
        // wallet's address so the server ties that player to it.
        other = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        other.NetworkwalletName = Address(otherWallet);
    }

    /// <summary>As NewGame does: approve the bet to the battle contract, then createGame with its 0.1 POL fee; the game's id,
    /// once the game server lists it.</summary>
    static int CreateOnChain(IThirdwebWallet wallet, int bet)
    {
        // Two writes in order: approve lets the battle contract take the bet, then createGame pays
        // 0.1 POL. A bet of 40 is 40 × 10^18 base units, and the product stays a BigInteger.
        var amber = Harness.Run(ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.amberContract, 137));
        Harness.Run(ThirdwebContract.Write(wallet, amber, "approve", BigInteger.Zero, EnvironmentManager.Current.battleContract, bet * Amber));
        var battle = Harness.Run(ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.battleContract, 137));
        Harness.Run(ThirdwebContract.Write(wallet, battle, "createGame", Amber / 10, bet * Amber));
        // The last id in the creator's played games is taken as the new game, and the method waits
        // until MatchMaker lists it.
        int id = (int)Harness.Run(BattleContractService.GetAllPlayedGames(Address(wallet))).Last();
        Until(() => ServerMatch(id) != null);
        return id;
    }

    /// <summary>
    /// matchID is a string, so the id is compared as text. Null means the server no longer lists
    /// the match.
    /// </summary>
    static Match ServerMatch(int id) => MatchMaker.Instance.matches.FirstOrDefault(m => m.matchID == id.ToString());

    /// <summary>
    /// Rows are matched by the text of their private matchIDText, so a row counts only once its id
    /// is shown.
    /// </summary>
    static MatchRow Row(int id) => Object.FindObjectsOfType<MatchRow>().FirstOrDefault(r => Field<TextMeshProUGUI>(r, "matchIDText").text == id.ToString());

    /// <summary>The match row's join button, then the join button of the creator's panel it opens.</summary>
    static void AskToJoin(int id)
    {
        Until(() => Row(id) != null);
        Field<Button>(Row(id), "joinButton").onClick.Invoke();
        Until(() => Object.FindObjectOfType<DetailsPlayerMatch>()?.joinMatchButton.interactable == true);
        Harness.Frames(0.2f);
        Object.FindObjectOfType<DetailsPlayerMatch>().joinMatchButton.onClick.Invoke();
    }

    /// <summary>
    /// Writes straight into the panel's private input field; no typing events are simulated.
    /// </summary>
    static void Type(Component panel, string field, string text) => Field<TMP_InputField>(panel, field).text = text;

    static T OpenPanel<T>(Action open) where T : Component
    {
        open();
        Until(() => Object.FindObjectOfType<T>() != null);
        return Object.FindObjectOfType<T>();
    }

    /// <summary>
    /// The culture is restored in finally, so a failed assertion inside still leaves later code on
    /// the old culture.
    /// </summary>
    static void InCulture(string culture, Action action)
    {
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try { action(); }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void TheWalletShowsItsAmberItsPolAndTheGasStationsPrice()
    {
        InTheLobbyAsAGuest();
        var gas = Object.FindObjectOfType<GasPriceUpdater>();

        LoginWalletManager.Instance.ReloadPolBalance();
        // 10 POL is shown with four decimals.
        Until(() => PolShown == "10.0000");

        Assert.Equal("1K", AmberShown); // AmberManager shows thousands as K
        Assert.Equal(1000m, AmberManager.Instance.GetAmberBalance());
        Until(() => Field<Image>(gas, "gasPriceIcon").gameObject.activeSelf);
        var shown = Field<TextMeshProUGUI>(gas, "gasPriceText").text;
        // Two decimals, a space, then GWei.
        Assert.Matches(@"^\d+\.\d\d GWei$", shown);
        // chain.json: base fee 30 gwei + standard tip 30, the base raised 12.5 % for each transaction of the last minute (none
        // since the lobby's updater asked, so the price now is the one shown, or lower once an older transaction ages out)
        decimal now = Harness.Run(PolygonGasStationService.GetRecommendedGasPriceAsync());
        // 60 is the 30 gwei base plus the 30 tip with no raise. The shown price may be up to twice
        // the current one.
        Assert.True(now >= 60m);
        // Parsed with the invariant culture because the text uses a dot.
        Assert.InRange(decimal.Parse(shown.Split(' ')[0], CultureInfo.InvariantCulture), now, now * 2);
    }

    [Fact]
    public void TransferSendsAmberAndBothBalancesChangeWithACommaAmountInAnEnglishCulture()
    {
        InTheLobbyAsAGuest();
        // 32 hex digits from a new GUID plus 8 more make a 40-digit address no earlier run has
        // used; the suffix differs per test.
        string to = "0x" + Guid.NewGuid().ToString("N") + "00000001";
        var opening = Balance(to, amber: true);

        InCulture("en-US", () =>
        {
            var transfer = OpenPanel<Transfer>(LoginWalletManager.Instance.TransferWalletPanel);
            Type(transfer, "walletText", to);
            // Under en-US the comma is still taken as the decimal point: 1000 - 12.5 = 987.5.
            Type(transfer, "amountText", "12,5");
            transfer.TransferAmber();
            Until(() => AmberManager.Instance.GetAmberBalance() == 987.5m);
        });

        Assert.Equal("987.5", AmberShown);
        // 125 × 10^18 / 10 is 12.5 Amber received.
        Assert.Equal(opening + 125 * Amber / 10, Balance(to, amber: true));
        Assert.Null(Object.FindObjectOfType<Transfer>()); // the panel closed
    }

    [Fact]
    public void TransferMaticSendsPolAndBothBalancesChangeWithADotAmountInARussianCulture()
    {
        InTheLobbyAsAGuest();
        string to = "0x" + Guid.NewGuid().ToString("N") + "00000002";
        var opening = Balance(to, amber: false);

        InCulture("ru-RU", () =>
        {
            var transfer = OpenPanel<TransferMatic>(LoginWalletManager.Instance.TransferMaticPanel);
            // Waiting for the panel's balance text ensures it has loaded before the transfer.
            Until(() => Field<TextMeshProUGUI>(transfer, "maticCountText").text == "POL: 10.0000");
            Type(transfer, "walletText", to);
            // Under ru-RU, where the comma is the decimal separator, "0.5" is still half a POL.
            Type(transfer, "amountText", "0.5");
            transfer.TransferMaticButton();
            Until(() => PolShown == "9.5000");
        });

        Assert.Equal(opening + Amber / 2, Balance(to, amber: false));
        // 10 - 0.5 = 9.5 POL, written as 9 × 10^18 + 0.5 × 10^18.
        Assert.Equal(9 * Amber + Amber / 2, Balance(me.walletName, amber: false));
    }

    [Fact]
    public void AnEmptyOrBadAddressOrAmountOrTooLittleAmberIsRefusedWithTheCodesMessage()
    {
        InTheLobbyAsAGuest();
        string to = "0x" + Guid.NewGuid().ToString("N") + "00000003";

        // Each attempt opens a fresh Transfer panel and is done only when the matching message
        // shows and the panel has closed.
        void Send(string address, string amount, Func<string, bool> message)
        {
            var transfer = OpenPanel<Transfer>(LoginWalletManager.Instance.TransferWalletPanel);
            Type(transfer, "walletText", address);
            Type(transfer, "amountText", amount);
            transfer.TransferAmber();
            Until(() => Notification() != null && message(Notification()) && Object.FindObjectOfType<Transfer>() == null);
        }

        // An empty amount is refused before the chain, with the localized message.
        Send(to, "", m => m == Localized("player-notification-transfer-empty-fields"));
        // A short address fails in the ERC20 transfer, and its error is shown verbatim.
        Send("0x12345", "1", m => m == "[Fetch ERC20] Transfer Error: not an address: 0x12345");
        // A malformed amount's error names the text typed.
        Send(to, "1.2,3", m => m.StartsWith("[Fetch ERC20] Transfer Error:") && m.Contains("1.2,3"));
        // 1000,5 means 1000.5 Amber, just above the 1000 held, so the chain reverts.
        Send(to, "1000,5", m => m == "[Fetch ERC20] Transfer Error: transfer reverted: Amber balance too low");

        // None of the four attempts moved any Amber.
        Assert.Equal(1000 * Amber, Balance(me.walletName, amber: true));
        Assert.Equal(1000m, AmberManager.Instance.GetAmberBalance());
    }

    [Fact]
    public void ABetGameIsCreatedFromTheLobbyInOnePanelListedByTheServerAndCancelledFromItsRow()
    {
        InTheLobbyAsAGuest();
        // The crypto mode is picked through the spawned mode prefab before the create panel is
        // opened.
        var modes = Object.FindObjectOfType<ModeSwitchAnimation>();
        modes.SpawnPrefabAndSetupMode();
        Until(() => Object.FindObjectOfType<PrefabChangeModeHandler>() != null);
        Object.FindObjectOfType<PrefabChangeModeHandler>().SelectCrypto();
        var create = OpenPanel<NewGame>(() => { modes.OnCreateGameHandler(); modes.OnCreateGameHandler(); }); // a double click
        Harness.Frames(0.2f);
        // Two create calls in a row still leave one NewGame panel.
        Assert.Single(Object.FindObjectsOfType<NewGame>());

        Type(create, "amountAmber", "25");
        create.ApproveGame();
        // 10 - 0.1 createGame fee = 9.9 POL, and the server has set currentMatch.
        Until(() => me.currentMatch != null && PolShown == "9.9000");

        int id = int.Parse(me.currentMatch.matchID);
        Assert.Equal(Model.MatchType.Crypto, me.currentMatch.matchType);
        Assert.Equal("25", ServerMatch(id).bet);
        // 1000 - 25 staked = 975.
        Assert.Equal(975m, AmberManager.Instance.GetAmberBalance());
        Until(() => Row(id) != null);
        var cancel = Field<Button>(Row(id), "cancelButton");
        // The creator's own row shows a cancel button.
        Assert.True(cancel.gameObject.activeSelf);

        cancel.onClick.Invoke();
        // Cancelling clears the match locally and on the server and returns the 25 Amber. The test
        // also checks that the chain records state 2 for the game.
        Until(() => me.currentMatch == null && ServerMatch(id) == null && AmberManager.Instance.GetAmberBalance() == 1000m);
        Assert.Equal(new BigInteger(2), Harness.Run(BattleContractService.GetGameDetails(id)).State);
    }

    [Fact]
    public void AnAcceptedRequestJoinsOnChainStartsTheMatchAndItsEndSettlesTheBet()
    {
        // The other player creates a 40 Amber game and this client asks to join. The creator
        // accepts by command, the game starts, and the creator surrenders, so this client wins.
        InTheLobbyAsAGuest();
        OtherPlayer();
        string creator = other.walletName;
        int id = CreateOnChain(otherWallet, 40);

        AskToJoin(id);
        Until(() => ServerMatch(id).joinRequests.Count == 1 && MatchRequestTimer.Instance != null);
        other.CmdAcceptJoinRequest(ServerMatch(id).joinRequests[0]);

        Until(() => SceneManager.GetActiveScene().name == "Game" && StoneGame.Instance != null);
        // The join is on chain before the match starts.
        Assert.Equal(me.walletName, Harness.Run(BattleContractService.GetGameDetails(id)).Player2);
        other.SurrenderTheMatch();
        Until(() => ServerMatch(id) == null); // settled by the operator, so the feed no longer lists it

        var game = Harness.Run(BattleContractService.GetGameDetails(id));
        Assert.Equal(me.walletName, game.Winner);
        Assert.Equal(BigInteger.One, Harness.Run(BattleContractService.GetTotalGamesWin(me.walletName)));
        Assert.Equal(BigInteger.One, Harness.Run(BattleContractService.GetTotalGamesLost(creator)));
        Assert.Equal(32 * Amber, Harness.Run(BattleContractService.GetCryptoPnl(me.walletName))); // 2 x 40 less 10 %, less the stake
        Assert.Equal(new BigInteger[] { id }, Harness.Run(BattleContractService.GetAllPlayedGames(me.walletName)));

        Object.FindObjectOfType<GameOutcomePanel>().ReturnToLobby();
        Until(() => SceneManager.GetActiveScene().name == "Lobby" && MaticManager.Instance != null);
        LoginWalletManager.Instance.ReloadPolBalance();
        // 1000 - 40 stake + 72 payout = 1032.
        Until(() => AmberManager.Instance.GetAmberBalance() == 1032m);
        Assert.Equal("1K", AmberShown); // AmberManager shows thousands as K
        Assert.Equal("9.9000", PolShown); // joinGame's 0.1 POL fee
    }

    [Fact]
    public void AJoinIsRefusedForTooLittleAmberAndWhileInAMatch()
    {
        InTheLobbyAsAGuest();
        OtherPlayer();
        // Sending 600 Amber to the other player leaves 400, less than the 500 bet of the game
        // created next.
        Harness.Run(ThirdwebManager.Instance.GetActiveWallet().Transfer(137, other.walletName, 600 * Amber, EnvironmentManager.Current.amberContract));
        LoginWalletManager.Instance.ReloadPolBalance();
        Until(() => AmberManager.Instance.GetAmberBalance() == 400m);
        int big = CreateOnChain(otherWallet, 500);

        AskToJoin(big);
        Until(() => Notification() == Localized("player-notification-low-balance"));
        // A low balance stops the join before any request reaches the server.
        Assert.Empty(ServerMatch(big).joinRequests);

        // This client's own open game makes the next join attempt refused as already in a game.
        int mine = CreateOnChain(ThirdwebManager.Instance.GetActiveWallet(), 10);
        int small = CreateOnChain(otherWallet, 10);
        AskToJoin(small);
        Until(() => Notification() == Localized("player-notification-already-in-game"));
        Assert.Empty(ServerMatch(small).joinRequests);

        // All three games are ended through the operator so none stays open.
        foreach (var game in new[] { big, mine, small }) Assert.True(Harness.Run(OperatorService.SendEndGameRequest(game, Zero)));
    }

    [Fact]
    public void TheCreatorDeclinesARequestFromItsRow()
    {
        InTheLobbyAsAGuest();
        OtherPlayer();
        // The join request comes from the other player by command, so the creator's request row
        // appears.
        int id = CreateOnChain(ThirdwebManager.Instance.GetActiveWallet(), 20);

        other.CmdJoinRequest(id.ToString());
        Until(() => Object.FindObjectOfType<RequestRow>() != null);
        // The row shows the requester's address shortened.
        Assert.Equal(ShortenAddress.Format(other.walletName), Field<TextMeshProUGUI>(Object.FindObjectOfType<RequestRow>(), "player").text);
        Field<Button>(Object.FindObjectOfType<RequestRow>(), "cancelButton").onClick.Invoke();

        // Declining closes the request table and empties the server's request list; the game is
        // then ended.
        Until(() => Object.FindObjectOfType<RequestTableManager>() == null);
        Assert.Empty(ServerMatch(id).joinRequests);
        Assert.True(Harness.Run(OperatorService.SendEndGameRequest(id, Zero)));
    }

    [Fact]
    public void AJoinRequestEndsWhenTheRequesterCancelsItOrItTimesOut()
    {
        InTheLobbyAsAGuest();
        OtherPlayer();
        int id = CreateOnChain(otherWallet, 20);

        AskToJoin(id);
        Until(() => ServerMatch(id).joinRequests.Count == 1 && MatchRequestTimer.Instance != null);
        // Stopping the waiting timer withdraws the request.
        MatchRequestTimer.Instance.StopMatchRequestTimer();
        Until(() => MatchRequestTimer.Instance == null);
        Assert.Empty(ServerMatch(id).joinRequests);

        AskToJoin(id);
        Until(() => ServerMatch(id).joinRequests.Count == 1 && MatchRequestTimer.Instance != null);
        // After 58 seconds the request still stands. It expires later, before Until's 600-second
        // limit, and the timer closes with it.
        Harness.Frames(58f);
        Assert.Single(ServerMatch(id).joinRequests);
        Until(() => ServerMatch(id).joinRequests.Count == 0 && MatchRequestTimer.Instance == null);
        Assert.True(Harness.Run(OperatorService.SendEndGameRequest(id, Zero)));
    }
}
