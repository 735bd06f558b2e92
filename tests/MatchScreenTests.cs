// The free match played from the lobby through the screens (J21-J25, J27): the local player acts on its screens (the
// lobby's mode panel and create button, the stone panel, its cards dragged to the table, the choice and discard panels,
// the outcome panel); the second player is a second connection driven through its commands, as the host's `connect`
// and `Player#2` do.
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

public class MatchScreenTests
{
    const string WalletB = "0xbbbb000000000000000000000000000000000002";

    Player me, other;

    /// <summary>Runs frames until the condition holds (the login, version check and lobby wait in real time, so game time runs long).</summary>
    static void Until(System.Func<bool> condition) => Harness.Until(condition, 600f);

    static string Localized(string key) => LocalizationManager.Instance.GetLocalizedValue(key);
    static string Scene => SceneManager.GetActiveScene().name;
    static ModeSwitchAnimation Modes => Object.FindObjectOfType<ModeSwitchAnimation>();
    static Transform Hand => GameCardUIManager.Instance.handTransform;
    static Transform Table => GameCardUIManager.Instance.tableHandTransform;
    static string Alert => Object.FindObjectOfType<GameAlertManager>().GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[0].text;

    /// <summary>The lobby, logged in as a guest, the free mode picked on the mode panel.</summary>
    void InTheLobbyAsAGuest()
    {
        Harness.Start();
        Until(() => Scene == "Lobby" && LoginWalletManager.Instance != null && Player.LocalPlayer != null);
        me = Player.LocalPlayer;
        LoginWalletManager.Instance.ConnectGuest();
        Until(() => !string.IsNullOrEmpty(me.walletName));
        Modes.SpawnPrefabAndSetupMode();
        Until(() => Object.FindObjectOfType<PrefabChangeModeHandler>() != null);
        Object.FindObjectOfType<PrefabChangeModeHandler>().SelectFree();
    }

    /// <summary>The second player connects and finds the free match: both enter the Game scene and its stone panel.</summary>
    void SecondPlayerJoins()
    {
        other = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        other.NetworkwalletName = WalletB;
        other.CmdFindOrCreateFreeMatch();
        Until(() => Scene == "Game" && StoneGame.Instance != null);
    }

    /// <summary>From the lobby into a running match; rock against the other's pick (1 scissors: I start, 2 paper: it starts).</summary>
    void InAMatch(int otherPick)
    {
        InTheLobbyAsAGuest();
        Modes.OnCreateGameHandler();
        SecondPlayerJoins();
        StoneGame.Instance.OnRockPanelClick();
        other.CmdSendPlayerChoice(otherPick);
        Until(() => Hand.childCount == 5 && (me.MyTurn || other.MyTurn));
    }

    /// <summary>Drags the card from the hand and drops it on the table, as a pointer does.</summary>
    static void Drag(UICard card)
    {
        card.OnPointerDown(new PointerEventData(null) { position = Vector2.zero });
        card.OnBeginDrag(new PointerEventData(null) { position = new Vector2(0, 200) });
        card.isOverDropZone = true;
        card.OnEndDrag(new PointerEventData(null) { pointerEnter = card.gameObject });
        Harness.Frames(0.5f);
    }

    UICard InHand(string id) => Hand.Cast<Transform>().Select(t => t.GetComponent<UICard>()).First(c => c.card.id == id);

    /// <summary>Gives me exactly these cards (the server's hand and my synced hand, whose callbacks redraw my hand).</summary>
    void Deal(params string[] cards)
    {
        MatchMaker.Instance.TryGetMatchManager(me.currentMatch.matchID, out var manager);
        var data = manager.GetPlayers()[me.walletName];
        data.HandCard.Clear();
        data.HandCard.AddRange(cards);
        me.HandCards.Clear();
        me.HandCards.AddRange(cards);
        Until(() => Hand.Cast<Transform>().Count(t => t.GetComponent<UICard>().card != null) == cards.Length);
    }

    [Fact]
    public void AFreeMatchIsSearchedCancelledAndJoinedFromTheLobby()
    {
        InTheLobbyAsAGuest();
        var create = CreateMatchLogic.Instance;

        Modes.OnCreateGameHandler();
        Until(() => create.searchingObject.activeSelf);
        Assert.NotNull(me.currentMatch);
        Modes.OnCreateGameHandler();
        Assert.False(create.searchingObject.activeSelf);
        Assert.Null(me.currentMatch);

        Modes.OnCreateGameHandler();
        SecondPlayerJoins();
        Assert.Equal(me.currentMatch.matchID, other.currentMatch.matchID);
        Assert.True(create == null || !create.searchingObject.activeSelf);
    }

    [Fact]
    public void ADrawnStoneGameIsReplayedAndItsWinnerStarts()
    {
        InTheLobbyAsAGuest();
        Modes.OnCreateGameHandler();
        SecondPlayerJoins();

        other.CmdSendPlayerChoice(0);
        StoneGame.Instance.OnRockPanelClick();
        Assert.Equal(Localized("player-stone-panel-draw"), StoneGame.Instance.notificationAlert.text);
        StoneGame.Instance.OnRockPanelClick();
        other.CmdSendPlayerChoice(1);

        Until(() => StoneGame.Instance == null && Hand.childCount == 5 && GameCardUIManager.Instance.opponentTransform.childCount == 5);
        Assert.True(me.MyTurn);
    }

    [Fact]
    public void ADraggedCardIsPaidInItsColourAndShownOnTheTableOnlyInMyTurnAndWithTheMana()
    {
        InAMatch(otherPick: 2);
        Assert.False(me.MyTurn);
        var first = Hand.GetChild(0).GetComponent<UICard>();
        Drag(first);
        Assert.Equal(Localized("player-notification-not-your-turn"), Alert);

        other.SkipTurn();
        Until(() => me.MyTurn);
        Assert.Equal(3, me.playerRedMana); // two to start and the income of my first turn
        Deal("spell_book", "bison");
        Drag(InHand("spell_book")); // red, costs 5
        Assert.Equal(Localized("player-notification-not-enough-mana"), Alert);
        Drag(InHand("bison")); // green, costs 3, damage 6 to the opponent
        Until(() => Table.Cast<Transform>().Any(t => t.GetComponent<UICard>().card?.id == "bison"));

        Assert.Equal(0, me.playerGreenMana);
        Assert.Equal(3, me.playerRedMana);
        Assert.Equal(4, me.opponentShield);
        Assert.Equal(4, other.playerShield);
    }

    [Fact]
    public void TheOpponentSeesTheCastleOfflineAndTheDroppedPlayerReconnectsIntoTheMatch()
    {
        InAMatch(otherPick: 1);
        var matchId = me.currentMatch.matchID;
        var castles = Object.FindObjectOfType<CastleBattleDisplayManager>().transform.Find("OpponentCastle");

        other.connectionToClient.Disconnect();
        Until(() => castles.childCount == 1 && castles.GetChild(0).name == "Castle Offline");

        var again = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        again.CmdSetWalletName(WalletB);
        Until(() => again.currentMatch != null);
        Assert.Equal(matchId, again.currentMatch.matchID);
        again.CmdStartSyncAllData();
        Assert.Equal(5, again.HandCards.Count);
        Assert.Equal(30, again.playerHealth);
    }
}
