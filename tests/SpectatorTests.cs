// Emotes and spectating (J26, J30): the local player sends emotes from the match screen's emote panel and sees the
// opponent's; as a third connection it watches, from the lobby's match list, a free match two other connections play to
// its end, and leaves; as a player it sees how many watch. The other players are further connections driven through
// their commands, as the host's `connect` and `Player#n` do.
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class SpectatorTests
{
    const string WalletB = "0xbbbb000000000000000000000000000000000002";
    const string WalletC = "0xcccc000000000000000000000000000000000003";

    static void Until(System.Func<bool> condition) => Harness.Until(condition, 600f);
    static string Scene => SceneManager.GetActiveScene().name;

    /// <summary>The lobby, logged in as a guest, once the server has looked up the wallet's domain and placed the player
    /// (in the lobby, or back into its match).</summary>
    static Player InTheLobbyAsAGuest()
    {
        Harness.Start();
        Until(() => Scene == "Lobby" && LoginWalletManager.Instance != null && Player.LocalPlayer != null);
        var me = Player.LocalPlayer;
        bool placed = false;
        me.OnDomainWalletChanged += _ => placed = true;
        LoginWalletManager.Instance.ConnectGuest();
        Until(() => placed);
        return me;
    }

    /// <summary>Another connection with its wallet, looking for a free match.</summary>
    static Player Another(string wallet)
    {
        var player = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        player.NetworkwalletName = wallet;
        player.CmdFindOrCreateFreeMatch();
        return player;
    }

    /// <summary>The emote shown at a side's anchor (the name of its sprite), or null.</summary>
    static string Smile(Transform anchor)
    {
        var receiver = anchor.GetComponentsInChildren<SmileReceiver>().LastOrDefault();
        return receiver == null ? null : receiver.GetComponentInChildren<Image>().sprite.name;
    }

    /// <summary>A free match the local player created from the lobby and another connection joined, past its stone game.</summary>
    static (Player me, Player other) InAFreeMatch()
    {
        var me = InTheLobbyAsAGuest();
        Object.FindObjectOfType<ModeSwitchAnimation>().SpawnPrefabAndSetupMode();
        Until(() => Object.FindObjectOfType<PrefabChangeModeHandler>() != null);
        Object.FindObjectOfType<PrefabChangeModeHandler>().SelectFree();
        Object.FindObjectOfType<ModeSwitchAnimation>().OnCreateGameHandler();
        var other = Another(WalletB);
        Until(() => Scene == "Game" && StoneGame.Instance != null);
        StoneGame.Instance.OnRockPanelClick();
        other.CmdSendPlayerChoice(1);
        Until(() => StoneGame.Instance == null && (me.MyTurn || other.MyTurn));
        return (me, other);
    }

    [Fact]
    public void EmotesShowOnBothSidesOfTheMatchScreenAndWaitOutTheirCooldown()
    {
        var (me, other) = InAFreeMatch();
        var panel = Object.FindObjectOfType<EmotePanel>();
        var mine = GameCardUIManager.Instance.transform.Find("PlayerSmile");
        var theirs = GameCardUIManager.Instance.transform.Find("OpponentSmile");
        panel.OpenPanel();
        panel.SelectEmote(2);
        Assert.Equal("Angry", Smile(mine));
        panel.OpenPanel();
        panel.SelectEmote(1); // within the cooldown: not sent
        Harness.Frames(0.5f);
        Assert.Equal("Angry", Smile(mine));

        other.CmdSendSmile(4);
        Assert.Equal("ThumbUp", Smile(theirs));

        Harness.Frames(5f); // the cooldown is over and each emote has gone
        Assert.Null(Smile(mine));
        panel.OpenPanel();
        panel.SelectEmote(0);
        Assert.Equal("Smile", Smile(mine));
    }

    [Fact]
    public void AThirdConnectionWatchesAFreeMatchToItsEndAndLeaves()
    {
        var me = InTheLobbyAsAGuest();
        var first = Another(WalletB);
        var second = Another(WalletC);
        first.CmdSendPlayerChoice(0); // rock against scissors: the first one starts
        second.CmdSendPlayerChoice(1);
        Until(() => first.MyTurn);

        // The running match in the lobby's list, its details panel, the watch button.
        Until(() => Object.FindObjectOfType<MatchRow>() != null);
        Object.FindObjectOfType<MatchRow>().GetComponentsInChildren<Button>().First(b => b.name.Contains("Watch")).onClick.Invoke();
        Until(() => Object.FindObjectOfType<DetailsGameMatch>()?.spectatorStartMatchButton.interactable == true);
        Harness.Frames(0.5f); // the row adds its listener once the panel has loaded
        Object.FindObjectOfType<DetailsGameMatch>().spectatorStartMatchButton.onClick.Invoke();
        Until(() => Scene == "GameSpectator" && SpectatorStatsUiManager.Instance?.player2WalletName.text != "");
        var stats = SpectatorStatsUiManager.Instance;
        var cards = SpectatorCardUIManager.Instance;
        Assert.Equal(ShortenAddress.Format(WalletB), stats.player1WalletName.text);
        Assert.Equal(ShortenAddress.Format(WalletC), stats.player2WalletName.text);
        Until(() => cards.handTransform.childCount == 5 && cards.opponentTransform.childCount == 5);
        Assert.Equal("1", cards.transform.Find("SpectatorCount").GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

        // A play: the card on the table, the damage on the second player's shield; then a discard, its card back dissolving.
        MatchMaker.Instance.TryGetMatchManager(first.currentMatch.matchID, out var manager);
        var hand = new[] { "bison", "spell_book", "fireball", "sparks", "jihn" }; // bison: green, costs 3, damage 6 to the opponent
        manager.GetPlayers()[WalletB].HandCard.Clear();
        manager.GetPlayers()[WalletB].HandCard.AddRange(hand);
        first.HandCards.Clear();
        first.HandCards.AddRange(hand);
        first.PlaceLocalCardOnTable("bison");
        Until(() => cards.tableHandTransform.GetComponentsInChildren<SpectatorCard>().Any(c => c.card?.id == "bison"));
        Assert.Equal("4", stats.player2Shield.text);
        Until(() => cards.handTransform.childCount == 4);
        first.DropLocalCard("fireball");
        Until(() => cards.handTransform.childCount == 3);

        // Emotes from both sides.
        first.CmdSendSmile(1);
        second.CmdSendSmile(3);
        Assert.Equal("Laugh", Smile(cards.transform.Find("PlayerSmile")));
        Assert.Equal("Cry", Smile(cards.transform.Find("OpponentSmile")));

        // The end: the second player gives up, the first wins.
        second.SurrenderTheMatch();
        var won = stats.transform.Find("playerWinnerPanelObject").gameObject;
        Until(() => won.activeSelf);
        Assert.False(stats.transform.Find("opponentWinnerPanelObject").gameObject.activeSelf);
        Assert.Equal("0", stats.player2Health.text);

        cards.LeaveSpectatorMatch();
        Until(() => Scene == "Lobby" && MatchTableManager.Instance != null);
        Assert.True(string.IsNullOrEmpty(me.spectatorMatchId));
    }

    /// <summary>The local player watches a free match two other connections play (the details panel's watch button).</summary>
    static SpectatorCardUIManager Watching()
    {
        var me = InTheLobbyAsAGuest();
        var first = Another(WalletB);
        var second = Another(WalletC);
        first.CmdSendPlayerChoice(0);
        second.CmdSendPlayerChoice(1);
        Until(() => first.MyTurn);
        me.CmdRegisterSpectatorToMatch(first.currentMatch.matchID);
        Until(() => Scene == "GameSpectator" && SpectatorCardUIManager.Instance != null && SpectatorCastleBattleManager.Instance != null);
        return SpectatorCardUIManager.Instance;
    }

    [Fact]
    public void ACastleStillLoadingWhenTheSpectatorViewFillsEmptySidesIsTheOneShown()
    {
        Watching();
        var castles = SpectatorCastleBattleManager.Instance;
        System.Threading.Thread.Sleep(300); // the view's 200 ms wait is over, its check runs on the next frame
        castles.ShowPlayerCastle(0); // asked for first, still loading at that check
        Harness.Frames(0.2f);
        var shown = castles.transform.Find("PlayerCastle");
        Assert.Equal(new[] { "Castle Stone" }, shown.Cast<Transform>().Select(t => t.name));
        Assert.Equal(new[] { "Castle Offline" }, castles.transform.Find("OpponentCastle").Cast<Transform>().Select(t => t.name));
    }

    [Fact]
    public void ATableCardTheDeckDoesNotKnowIsNotLaidOnTheSpectatorsTable()
    {
        var cards = Watching();
        cards.SpawnTableCard("no-such-card");
        Harness.Frames(0.5f);
        Assert.Equal(0, cards.tableHandTransform.childCount);
    }

    [Fact]
    public void ThePlayersSeeHowManyWatchTheirMatch()
    {
        var (me, _) = InAFreeMatch();
        var watching = GameCardUIManager.Instance.transform.Find("SpectatorCount").gameObject;
        Assert.False(watching.activeSelf);

        var spectator = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        spectator.NetworkwalletName = WalletC;
        spectator.CmdRegisterSpectatorToMatch(me.currentMatch.matchID);
        spectator.CmdStartSpectatorSyncAllData(); // what its spectator view asks once loaded
        Assert.True(watching.activeSelf);
        Assert.Equal("1", watching.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

        spectator.CmdLeaveSpectatorMatch();
        Assert.False(watching.activeSelf);
    }
}
