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
        bool placed = false;
        me.OnDomainWalletChanged += _ => placed = true; // the server has placed the wallet (else a late answer reloads the Game scene)
        LoginWalletManager.Instance.ConnectGuest();
        Until(() => placed);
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

    /// <summary>Drags the card below the hand and lets go: the card is discarded.</summary>
    static void DragDown(UICard card)
    {
        card.OnPointerDown(new PointerEventData(null) { position = Vector2.zero });
        card.OnBeginDrag(new PointerEventData(null) { position = new Vector2(0, -100) });
        card.OnDrag(new PointerEventData(null) { delta = new Vector2(0, -100) });
        card.OnEndDrag(new PointerEventData(null));
        Harness.Frames(0.5f);
    }

    static int Count(Transform hand) => hand.Cast<Transform>().Count(t => t.GetComponent<UICard>()?.card != null || t.GetComponent<CardBack>() != null);

    /// <summary>Game time passes in quarter-second frames (the turn clock counts whole seconds).</summary>
    static void Pass(float seconds)
    {
        float end = Time.time + seconds;
        while (Time.time < end) PlayerLoop.RunFrame(0.25f);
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
    public void TheChoiceAndDiscardPanelsAskMeThenIDiscardAndEndMyTurn()
    {
        InAMatch(otherPick: 1);
        Deal("essence", "thief", "bison"); // essence: red 2, one of three; thief: green 3, the opponent discards 1
        var choice = me.transform.Find("ChoicePanel");
        var blue = Host.MatchPrefabs.ServerDeck().cards.First(c => c.card.id == "essence").card.abilities[0].choices[2];

        Drag(InHand("essence"));
        Until(() => choice.gameObject.activeSelf);
        Assert.Equal(blue.title + " " + Localized(blue.subtitle), choice.Find("Blue/Choice").GetComponent<TMPro.TextMeshProUGUI>().text);
        choice.Find("Blue").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Until(() => me.playerBlueMana == 3 + blue.value && Count(Hand) == 3); // the "coin" option draws a card
        Assert.False(choice.gameObject.activeSelf);

        var discard = GameCardUIManager.Instance.transform.Find("DiscardPanel").gameObject;
        Drag(InHand("thief"));
        Until(() => discard.activeSelf);
        Assert.Equal(Localized("game-discard-title") + ": 1", discard.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        GameCardUIManager.Instance.opponentTransform.GetChild(0).GetComponent<CardBack>().OnPointerClick();
        Until(() => !discard.activeSelf && other.HandCards.Count == 4 && Count(GameCardUIManager.Instance.opponentTransform) == 4);

        DragDown(InHand("bison"));
        Until(() => Count(Hand) == 1);
        Assert.True(me.MyTurn);

        GameStatsUIManager.Instance.SkipTurnPlayer();
        Until(() => other.MyTurn && Count(Hand) == 5);
    }

    [Fact]
    public void AWinReachingAnAchievementsThresholdShowsItsLevelUp()
    {
        InAMatch(otherPick: 1);
        MatchMaker.Instance.TryGetMatchManager(me.currentMatch.matchID, out var manager);
        var opponent = manager.GetPlayers()[WalletB];
        Until(() => manager.GetPlayers()[me.walletName].PlayerAchievements.Count > 0); // the server has my achievements from the back end
        opponent.Shield = 0;
        opponent.Health = 1;
        Deal("bison"); // green, costs 3, damage 6 to the opponent

        Drag(InHand("bison"));
        Until(() => Object.FindObjectOfType<AchievementPopupUI>() != null); // a clean win: "Fair play" from level 1 to 2

        string message = Object.FindObjectOfType<AchievementPopupUI>().GetComponentInChildren<TMPro.TMP_Text>().text;
        Assert.Contains(Localized("achievement-cleanMatchWin-name") + "</color>", message);
        Assert.Contains(">2</color>", message);
    }

    [Fact]
    public void ASurrenderShowsTheDefeatThenBackInTheLobbyANewMatchStarts()
    {
        InAMatch(otherPick: 1);
        var finished = me.currentMatch.matchID;

        Object.FindObjectOfType<MenuButton>().OnToggleMenuHandler();
        Until(() => Object.FindObjectOfType<SettingsManager>() != null);
        Object.FindObjectOfType<SettingsManager>().Surrender();
        Until(() => GameObject.Find("opponentWinnerPanelObject") != null); // the Defeat panel
        Assert.NotNull(GameObject.Find("BackToLobby"));
        Assert.False(MatchMaker.Instance.IsPlayerInMatch(me.walletName));

        Object.FindObjectOfType<GameOutcomePanel>().ReturnToLobby();
        Until(() => Scene == "Lobby" && CreateMatchLogic.Instance != null && CreateMatchLogic.Instance.normalMode.activeSelf);
        Harness.Frames(0.25f); // the lobby's Start has run: it restores the picked mode, as before a user's first click
        Modes.OnCreateGameHandler();
        Until(() => me.currentMatch != null);
        SecondPlayerJoins();
        Assert.NotEqual(finished, me.currentMatch.matchID);
    }

    [Fact]
    public void AfterMyLinkDropsIComeBackIntoTheRunningMatchWithMyHandAndTheLoseTimer()
    {
        InAMatch(otherPick: 1);
        MatchMaker.Instance.TryGetMatchManager(me.currentMatch.matchID, out var manager);
        var mine = manager.GetPlayers()[me.walletName];
        for (int idle = 1; idle < 3; idle++) // my turns run out; the other ends its own
        {
            Pass(61);
            Assert.True(other.MyTurn);
            other.SkipTurn();
        }
        Until(() => me.MyTurn && Object.FindObjectOfType<GameLosePlayerTimer>() != null); // my third turn without a card

        NetworkClient.connection.Disconnect();
        Until(() => me == null && Object.FindObjectOfType<GameLosePlayerTimer>() == null);
        Until(() => Scene == "Game" && GameCardUIManager.Instance != null && Count(Hand) == 5 && Object.FindObjectOfType<GameLosePlayerTimer>() != null);

        Assert.Equal(mine.HandCard, Hand.Cast<Transform>().Select(t => t.GetComponent<UICard>().card.id));
        Assert.True(Player.LocalPlayer.MyTurn);
        Assert.Equal((30, 10), (Player.LocalPlayer.playerHealth, Player.LocalPlayer.playerShield));
        Assert.True(manager.gameInProgress);
    }

    [Fact]
    public void ATableCardTheDeckDoesNotKnowIsNotLaidOnTheTable()
    {
        InAMatch(otherPick: 1);
        GameCardUIManager.Instance.SpawnTableCard("no-such-card");
        Harness.Frames(0.5f);
        Assert.Equal(0, Table.childCount);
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
        again.CmdSetCastleSkin(-1); // the login's path: the castle, then the wallet
        Harness.Run(again.WaitForCastleSyncAndReconnect(WalletB));
        Until(() => again.currentMatch != null);
        Assert.Equal(matchId, again.currentMatch.matchID);
        again.CmdStartSyncAllData();
        Assert.Equal(5, again.HandCards.Count);
        Assert.Equal(30, again.playerHealth);
    }
}
