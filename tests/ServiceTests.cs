// The game's service classes against the stand-in back end, operator and chain (Harness), each through its own calls,
// and the error paths the client rests on: wrong password, wrong code, an expired access token, a refused refresh.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Model;
using Thirdweb;
using Thirdweb.Examples.Scripts.Services;
using Thirdweb.Unity;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts the Harness afresh and waits on a service's task through Harness.Run. xUnit
/// makes a new instance for each test, so each test gets its own Mailbox. The constructor routes
/// Console output into that Mailbox, which lets mailed codes be read back. Dispose puts the earlier
/// writer back.
/// </summary>
public class ServiceTests : IDisposable
{
    const string Password = "castle-pw";
    /// <summary>
    /// This is the factor that turns whole bets into the amounts the contracts take. A bet of 25
    /// becomes 25 * Amber, Amber / 10 is the value sent with each battle call, and Amber / 100 is
    /// the transfer in the gas test.
    /// </summary>
    static readonly BigInteger Amber = BigInteger.Pow(10, 18);
    /// <summary>
    /// This is captured before the constructor calls SetOut. Dispose restores it, and the Mailbox
    /// forwards to it.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly Mailbox mail;

    public ServiceTests()
    {
        // The Mailbox must wrap the old writer before it is installed. If it were created after
        // SetOut, it would forward to itself.
        mail = new Mailbox(console);
        Console.SetOut(mail);
    }

    public void Dispose() => Console.SetOut(console);

    [Fact]
    public void VersionCheckMatchesOnlyTheBackEndsVersion()
    {
        Harness.Start();
        Assert.True(Harness.Run(VersionService.CheckVersionAsync(Application.version)));
        // Only the exact application version passes. Appending ".1" is enough to be refused.
        Assert.False(Harness.Run(VersionService.CheckVersionAsync(Application.version + ".1")));
    }

    [Fact]
    public void RegisterMailsTheCodeThatVerifiesTheAccount()
    {
        Harness.Start();
        string email = NewEmail();

        var sent = Harness.Run(LoginService.RegisterUserAsync(email, Password, ""));
        // The code is read only after RegisterUserAsync has returned. Mailbox.Code takes the last
        // matching mail and throws when none has been printed yet.
        var verified = Harness.Run(LoginService.VerifyPinCodeAsync(email, Password, mail.Code(email, "verification")));

        Assert.Equal("player-notification-register-code-sent", sent.success);
        Assert.Equal("player-notification-code-verified", verified.success);
        // A token is issued only once the account is verified, as the next test shows from the
        // other side.
        Assert.NotEmpty(Harness.Run(TokenService.GetTokenFromServerAsync(email, Password)).payload.accessToken);
    }

    [Fact]
    public void AWrongCodeLeavesTheAccountUnverified()
    {
        Harness.Start();
        string email = NewEmail();
        Harness.Run(LoginService.RegisterUserAsync(email, Password, ""));
        // This always differs from the mailed code. If the mail says 000000 the test sends 000001,
        // and otherwise it sends 000000.
        string wrong = mail.Code(email, "verification") == "000000" ? "000001" : "000000";

        var refused = Harness.Run(LoginService.VerifyPinCodeAsync(email, Password, wrong));

        Assert.Equal("player-notification-code-invalid", refused.error);
        // An unverified account gets an error on login rather than tokens.
        Assert.Equal("player-notification-email-not-verified", Harness.Run(TokenService.GetTokenFromServerAsync(email, Password)).error);
    }

    [Fact]
    public void PasswordResetByTheMailedCodeChangesThePassword()
    {
        Harness.Start();
        string email = NewAccount();

        Assert.Equal("player-notification-reset-code-sent", Harness.Run(LoginService.RequestPasswordResetAsync(email)).success);
        // NewAccount already mailed a verification code to this address. The kind "password reset"
        // picks the newer reset code instead.
        var reset = Harness.Run(LoginService.ResetPasswordAsync(email, "new-pw", mail.Code(email, "password reset")));

        Assert.Equal("player-notification-password-changed", reset.success);
        Assert.NotEmpty(Harness.Run(TokenService.GetTokenFromServerAsync(email, "new-pw")).payload.accessToken);
        // After the reset, the old password no longer yields tokens.
        Assert.True(Harness.Run(TokenService.GetTokenFromServerAsync(email, Password)).HasError);
    }

    [Fact]
    public void LoginTokensGiveAVerificationTokenAndRefresh()
    {
        Harness.Start();
        string email = NewAccount();

        var tokens = Harness.Run(TokenService.GetTokenFromServerAsync(email, Password)).payload;
        var verification = Harness.Run(TokenService.VerifyAccessTokenAsync(tokens.accessToken));
        var refreshed = Harness.Run(TokenService.RefreshAccessTokenAsync(tokens.refreshToken));

        Assert.NotEmpty(verification.payload.accessToken);
        // The verification token is a separate value, not the access token handed back.
        Assert.NotEqual(tokens.accessToken, verification.payload.accessToken);
        // LogIn is not called in this test. The assertion therefore requires
        // RefreshAccessTokenAsync itself to store its new access token under access_token.
        Assert.Equal(PlayerPrefs.GetString("access_token"), refreshed.payload.accessToken);
        Assert.True(Harness.Run(TokenService.VerifyAccessTokenAsync(refreshed.payload.accessToken)).payload.accessToken.Length > 0);
    }

    [Fact]
    public void AWrongPasswordGetsNoTokens()
    {
        Harness.Start();
        string email = NewAccount();

        var refused = Harness.Run(TokenService.GetTokenFromServerAsync(email, Password + "x"));

        Assert.Equal(401, refused.statusCode);
        Assert.Equal("player-notification-invalid-credentials", refused.error);
        // The null-conditional is needed because a refused login may come back with no payload.
        Assert.True(string.IsNullOrEmpty(refused.payload?.accessToken));
    }

    [Fact]
    public void ProfileIsTheLoggedInAccountsWithItsWalletCastleAndSteps()
    {
        Harness.Start();
        string email = NewAccount();
        // LogIn leaves the tokens in PlayerPrefs, and the ProfileService calls below depend on
        // them. It also returns the wallet's address.
        string wallet = LogIn(email);

        var profile = Harness.Run(ProfileService.GetProfileAsync());

        Assert.Equal(email, profile.email);
        // The profile keeps the address in lower case, so GetAddress's result is lowered before
        // comparing.
        Assert.Equal(wallet.ToLower(), profile.walletAddress);
        Assert.Equal(4, Harness.Run(ProfileService.SetCastleSkinAsync(4)).selectedCastle);
        Assert.True(Harness.Run(ProfileService.CompleteStepAsync("training")).trainingCompleted);
        // The same wallet is passed for both sides, so playerCastle reflects the skin set just
        // above.
        Assert.Equal(4, Harness.Run(ProfileService.GetSelectedCastlesAsync(wallet, wallet)).playerCastle);
    }

    [Fact]
    public void AnExpiredAccessTokenIsRefreshedAndTheCallRetried()
    {
        Harness.Start();
        string email = NewAccount();
        LogIn(email);
        string first = PlayerPrefs.GetString("access_token");
        // A profile is still returned after the token has expired. The stored access_token has
        // also changed, which means GetProfileAsync refreshed and retried on its own.
        Thread.Sleep(3100); // the harness's back end issues access tokens for 3 seconds

        var profile = Harness.Run(ProfileService.GetProfileAsync());

        Assert.Equal(email, profile?.email);
        Assert.NotEqual(first, PlayerPrefs.GetString("access_token"));
    }

    [Fact]
    public void ARefusedRefreshLogsOut()
    {
        Harness.Start();
        // The server and a local player must exist because logging out resets
        // Player.LocalPlayer.guestAccount. A LoginWalletManager is created only if none exists
        // yet.
        ServerAndPlayer();
        if (LoginWalletManager.Instance == null) new GameObject("LoginWalletManager").AddComponent<LoginWalletManager>();
        string email = NewAccount();
        LogIn(email);
        // guestAccount is set here so that the final assertion shows the logout cleared it.
        Player.LocalPlayer.CmdSetupGuestAccount(true);
        // the account is deleted elsewhere: the access token is refused (401), then its refresh token (403)
        Assert.True(Harness.Run(LoginService.DeleteAccountAsync(PlayerPrefs.GetString("access_token"))).HasSuccess);

        Assert.Null(Harness.Run(ProfileService.GetProfileAsync()));
        // The logout finishes after GetProfileAsync has returned null. The test therefore polls
        // until the refresh token is removed before checking the rest.
        Harness.Until(() => !PlayerPrefs.HasKey("refresh_token"));

        Assert.False(PlayerPrefs.HasKey("access_token"));
        Assert.Null(ThirdwebManager.Instance.GetActiveWallet());
        Assert.False(Player.LocalPlayer.guestAccount);
    }

    [Fact]
    public void UnstoppableDomainsResolveBothWays()
    {
        Harness.Start();
        string email = NewAccount();
        string wallet = LogIn(email).ToLower();
        // NewEmail makes a unique local part, so the domain is unique to this test too.
        string domain = email.Split('@')[0] + ".crypto";
        // the client sends no domain with its profile; another client of the back end does
        using (var http = new HttpClient())
        {
            // The request is authorised with the access token LogIn stored. The body carries the
            // lowered wallet and its domain to the profile endpoint.
            http.DefaultRequestHeaders.Add("Authorization", "Bearer " + PlayerPrefs.GetString("access_token"));
            string body = "{\"walletAddress\":\"" + wallet + "\",\"domainAddress\":\"" + domain + "\"}";
            Harness.Run(http.PostAsync(Harness.Backend() + "/user/profile", new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        }

        Assert.Equal(domain, Harness.Run(UDService.GetDomainAsync(wallet)));
        // Resolving the domain yields the lowered address, because that is the form that was
        // posted.
        Assert.Equal(wallet, Harness.Run(UDService.GetWalletAsync(domain)));
    }

    [Fact]
    public void GasPriceRisesWithEachTransaction()
    {
        Harness.Start();
        var wallet = Guest();
        decimal before = Harness.Run(PolygonGasStationService.GetRecommendedGasPriceAsync());

        // One transfer of Amber / 100 to a second fresh guest counts as one transaction. Taking
        // 12.5 % of the 30 gwei base fee gives 30 × 0.125 = 3.75 added to the earlier price.
        Harness.Run(wallet.Transfer(137, Address(Guest()), Amber / 100));

        // chain.json: standard tip 30 gwei, base fee 30 gwei raised 12.5 % for each transaction of the last minute
        Assert.Equal(before + 3.75m, Harness.Run(PolygonGasStationService.GetRecommendedGasPriceAsync()));
    }

    [Fact]
    public void OperatorFeedListsAnOpenGameAndEndingItRefundsTheBet()
    {
        Harness.Start();
        var creator = Guest();
        // This is the balance before the bet. AmberOf reads only the Amber token, so the POL value
        // sent with the call does not affect it.
        BigInteger amber = AmberOf(creator);
        int id = CreateGame(creator, 25);

        var feed = JsonUtility.FromJson<GamesArray>(Harness.Run(OperatorService.GetGamesAsync()));
        var listed = feed.games.Single(g => g.id == id);
        // The feed gives stakes as the whole-token count in text, not in base units.
        Assert.Equal("25", listed.stakes);
        Assert.Equal(Address(creator), listed.player1);
        Assert.Equal(amber - 25 * Amber, AmberOf(creator));

        // With no second player, ending the game returns the full stake, so the balance is back to
        // the starting value.
        Assert.True(Harness.Run(OperatorService.SendEndGameRequest(id, Chain0)));

        Assert.DoesNotContain(JsonUtility.FromJson<GamesArray>(Harness.Run(OperatorService.GetGamesAsync())).games, g => g.id == id);
        Assert.Equal(amber, AmberOf(creator));
        // An end request for id 1000000, which no game here has, is refused with false.
        Assert.False(Harness.Run(OperatorService.SendEndGameRequest(1000000, Chain0)));
    }

    [Fact]
    public void BattleStatsCountAGameSettledByTheOperator()
    {
        Harness.Start();
        var creator = Guest();
        var joiner = Guest();
        string a = Address(creator), b = Address(joiner);
        int id = CreateGame(creator, 40);
        JoinGame(joiner, id, 40);

        Assert.True(Harness.Run(OperatorService.SendEndGameRequest(id, a)));

        var game = Harness.Run(BattleContractService.GetGameDetails(id));
        // The operator has settled the game, so it is in state 2 with the named winner.
        Assert.Equal(new BigInteger(2), game.State);
        Assert.Equal(a, game.Winner);
        Assert.Equal(b, game.Player2);
        Assert.Equal(40 * Amber, game.Stakes);
        Assert.Equal(BigInteger.One, Harness.Run(BattleContractService.GetTotalGamesWin(a)));
        Assert.Equal(BigInteger.One, Harness.Run(BattleContractService.GetTotalGamesLost(b)));
        Assert.Equal(BigInteger.Zero, Harness.Run(BattleContractService.GetTotalGamesDrawn(a)));
        Assert.Equal(32 * Amber, Harness.Run(BattleContractService.GetCryptoPnl(a))); // 2 x 40 less 10 %, less the stake
        // The loser's result is exactly its lost stake. GetAllPlayedGames for the fresh joiner
        // lists only this game.
        Assert.Equal(-40 * Amber, Harness.Run(BattleContractService.GetCryptoPnl(b)));
        Assert.Equal(new BigInteger[] { id }, Harness.Run(BattleContractService.GetAllPlayedGames(b)));
    }

    [Fact]
    public void AGameCreatedOnTheChainBecomesAServerMatch()
    {
        Harness.Start();
        ServerAndPlayer();
        var creator = Guest();

        int id = CreateGame(creator, 15);
        // The server creates the match after the game appears on the chain. The test polls until a
        // match whose matchID is the chain id as text exists.
        Harness.Until(() => MatchMaker.Instance.matches.Any(m => m.matchID == id.ToString()));

        var match = MatchMaker.Instance.matches.Single(m => m.matchID == id.ToString());
        Assert.Equal("15", match.bet);
        Assert.Equal(Model.MatchType.Crypto, match.matchType);
        Assert.Equal(Address(creator), match.wallets.Single().walletName);
        Assert.True(MatchMaker.Instance.TryGetMatchManager(id.ToString(), out _));
        // The game is ended afterwards, which returns the creator's stake as in the operator test.
        Harness.Run(OperatorService.SendEndGameRequest(id, Chain0));
    }

    const string Chain0 = "0x0000000000000000000000000000000000000000";

    static string NewEmail() => "u" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@mail.test";

    // A registered and verified account, its code read from the back end's mail.
    string NewAccount()
    {
        string email = NewEmail();
        Harness.Run(LoginService.RegisterUserAsync(email, Password, ""));
        Harness.Run(LoginService.VerifyPinCodeAsync(email, Password, mail.Code(email, "verification")));
        return email;
    }

    // As LoginWalletManager logs in: tokens kept in PlayerPrefs, the verification token connects the in-app wallet.
    static string LogIn(string email)
    {
        var tokens = Harness.Run(TokenService.GetTokenFromServerAsync(email, Password)).payload;
        PlayerPrefs.SetString("access_token", tokens.accessToken);
        PlayerPrefs.SetString("refresh_token", tokens.refreshToken);
        PlayerPrefs.Save();
        string payload = Harness.Run(TokenService.VerifyAccessTokenAsync(tokens.accessToken)).payload.accessToken;
        var options = new WalletOptions(WalletProvider.InAppWallet, 137, new InAppWalletOptions(authprovider: AuthProvider.AuthEndpoint, jwtOrPayload: payload));
        // This runs two waits in turn. ConnectWallet yields the wallet, and GetAddress then yields
        // its address.
        return Harness.Run(Harness.Run(ThirdwebManager.Instance.ConnectWallet(options)).GetAddress());
    }

    static IThirdwebWallet Guest()
    {
        // Each call gets a new directory under persistentDataPath, so no two calls share stored
        // wallet data.
        var options = new WalletOptions(WalletProvider.InAppWallet, 137, new InAppWalletOptions(authprovider: AuthProvider.Guest,
            storageDirectoryPath: Path.Combine(Application.persistentDataPath, Guid.NewGuid().ToString("N"))));
        return Harness.Run(ThirdwebManager.Instance.ConnectWallet(options));
    }

    static string Address(IThirdwebWallet wallet) => Harness.Run(wallet.GetAddress());

    static BigInteger AmberOf(IThirdwebWallet wallet) => Harness.Run(wallet.GetBalance(137, EnvironmentManager.Current.amberContract));

    // As NewGame does: approve the bet to the battle contract, then createGame with 0.1 POL; the new game's id.
    static int CreateGame(IThirdwebWallet wallet, int bet)
    {
        Bet(wallet, "createGame", bet, bet * Amber);
        return (int)Harness.Run(BattleContractService.GetAllPlayedGames(Address(wallet))).Last();
    }

    // As JoinGame does: approve the bet, then joinGame(id) with 0.1 POL.
    static void JoinGame(IThirdwebWallet wallet, int id, int bet) => Bet(wallet, "joinGame", bet, id);

    static void Bet(IThirdwebWallet wallet, string method, int bet, BigInteger arg)
    {
        var amber = Harness.Run(ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.amberContract, 137));
        Harness.Run(ThirdwebContract.Write(wallet, amber, "approve", BigInteger.Zero, EnvironmentManager.Current.battleContract, bet * Amber));
        var battle = Harness.Run(ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.battleContract, 137));
        Harness.Run(ThirdwebContract.Write(wallet, battle, method, Amber / 10, arg));
    }

    // The game server with its MatchMaker and this process's player, as the start makes them in player mode
    // (host/Bootstrap.cs: the server and its MatchMaker first, then MyNetworkManager's client path).
    // (the version check waits in real time, so game time runs long)
    static void ServerAndPlayer() => Harness.Until(() => MatchMaker.Instance != null && Player.LocalPlayer != null, 600f);

    // The console as the user's mailbox: what the back end prints goes on to the console and is kept to be read.
    sealed class Mailbox : TextWriter
    {
        readonly StringBuilder seen = new StringBuilder();
        readonly TextWriter forward;

        public Mailbox(TextWriter forward) { this.forward = forward; }

        public override Encoding Encoding => forward.Encoding;

        public override void Write(char value)
        {
            lock (seen) seen.Append(value);
            forward.Write(value);
        }

        public override void Write(string value)
        {
            lock (seen) seen.Append(value);
            forward.Write(value);
        }

        // The last code of that kind mailed to email.
        public string Code(string email, string kind)
        {
            lock (seen)
                return Regex.Matches(seen.ToString(), @"\[mail to " + Regex.Escape(email) + @"\] your " + kind + @" code is (\d+)")
                    .Last().Groups[1].Value;
        }
    }
}
