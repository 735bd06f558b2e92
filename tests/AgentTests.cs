// The match against the bot (J28): from the lobby's create button in the bot mode, the server's MatchMaker starts a
// match whose other side is a CardGameAgent (the host's agent prefab) deciding through the ML-Agents stand-in with its
// own Heuristic and action handling; and the bot's rules, through MatchMaker, MatchManager and PlayerData as the
// server drives them (the server of the start in batch mode, one player connected).
using System.Linq;
using System.Reflection;
using Mirror;
using Model;
using Unity.MLAgents.Actuators;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AgentTests
{
    const string Wallet = "0xb07b000000000000000000000000000000000004";

    Player me;
    MatchManager manager;
    PlayerData mine, bot;

    static string Scene => SceneManager.GetActiveScene().name;
    static ModeSwitchAnimation Modes => Object.FindObjectOfType<ModeSwitchAnimation>();

    /// <summary>Does what the player does, then waits, as a person waits for the lobby, for the server's answer to the
    /// lobby's wallet check: the wallet's domain looked up (a guest has none, so it is cleared again), then the player
    /// kept in the lobby or taken back into its match.</summary>
    void ThenTheServerKnowsMe(System.Action act)
    {
        bool answered = false;
        System.Action<string> domain = d => answered |= d == "";
        me.OnDomainWalletChanged += domain;
        act();
        Harness.Until(() => answered && Scene == "Lobby" && Modes != null, 600f);
        me.OnDomainWalletChanged -= domain;
    }

    [Fact]
    public void TwoBotMatchesInARowArePlayedToTheirEndFromTheLobby()
    {
        Harness.Start();
        Harness.Until(() => Scene == "Lobby" && LoginWalletManager.Instance != null && Player.LocalPlayer != null, 600f);
        me = Player.LocalPlayer;
        ThenTheServerKnowsMe(LoginWalletManager.Instance.ConnectGuest);

        for (int match = 0; match < 2; match++)
        {
            Modes.SpawnPrefabAndSetupMode();
            Harness.Until(() => Object.FindObjectOfType<PrefabChangeModeHandler>() != null);
            Object.FindObjectOfType<PrefabChangeModeHandler>().SelectAgent();
            Modes.OnCreateGameHandler();
            Harness.Until(() => Scene == "Game" && StoneGame.Instance != null);
            var agent = Object.FindObjectOfType<CardGameAgent>();
            Assert.NotNull(agent);

            StoneGame.Instance.OnPaperPanelClick(); // paper against the bot's rock: I start
            Harness.Until(() => me.MyTurn);
            MatchMaker.Instance.TryGetMatchManager(me.currentMatch.matchID, out manager);
            mine = manager.GetPlayers()[me.walletName];
            bot = manager.GetPlayers()["Agent"];
            mine.Health = 4; // a short match: the bot's first blow past the shield ends it
            mine.Shield = 0;
            Harness.Until(() =>
            {
                if (me.MyTurn) me.SkipTurn(); // the end-turn button, at each of my turns
                return GameObject.Find("opponentWinnerPanelObject") != null || GameObject.Find("playerWinnerPanelObject") != null;
            }, 600f);
            Assert.True(GameObject.Find("opponentWinnerPanelObject") != null, $"the bot lost with {bot.Health} health, mine {mine.Health}");

            Assert.Null(me.currentMatch);
            Assert.DoesNotContain(MatchMaker.Instance.matches, m => m.matchType == MatchType.Agent);
            Assert.True(agent == null); // its episode ended and it is gone with the match
            ThenTheServerKnowsMe(Object.FindObjectOfType<GameOutcomePanel>().ReturnToLobby);
        }
    }

    /// <summary>The server of the start (batch mode), one player connected, in a match against the bot: the player's
    /// scissors lose to the bot's rock and the bot starts; its hand and mana are set before its first decision.</summary>
    void TheBotStartsWith(int red, int green, int blue, params string[] hand)
    {
        OnTheServer();
        me.CmdCreateAgentMatch();
        Assert.True(MatchMaker.Instance.TryGetMatchManager(me.currentMatch.matchID, out manager));
        mine = manager.GetPlayers()[Wallet];
        bot = manager.GetPlayers()["Agent"];
        me.CmdSendPlayerChoice(1);
        Harness.Until(() => manager.gameInProgress);
        Assert.True(bot.Turn);
        BotHas(red, green, blue, hand);
    }

    /// <summary>The server of the start (batch mode), one player connected.</summary>
    void OnTheServer()
    {
        Harness.Start(batchMode: true);
        Harness.Until(() => MatchMaker.Instance != null);
        if (LocalizationManager.Instance == null) new GameObject("LocalizationManager").AddComponent<LocalizationManager>();
        me = NetworkClient.ConnectAnother().identity.GetComponent<Player>();
        me.NetworkwalletName = Wallet;
    }

    /// <summary>A decision of the bot's policy: the action and the hand index it picks.</summary>
    static ActionBuffers Decision(int action, int handIndex) =>
        (ActionBuffers)typeof(ActionBuffers).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0]
            .Invoke(new object[] { new[] { action, handIndex, 0, 0 } });

    void BotHas(int red, int green, int blue, params string[] hand)
    {
        bot.RedMana = red;
        bot.GreenMana = green;
        bot.BlueMana = blue;
        bot.HandCard.Clear();
        bot.HandCard.AddRange(hand);
    }

    [Fact]
    public void TheBotPlaysTheFirstCardItCanPayForThenDiscardsTheDearestAndEndsItsTurnWithAnEmptyHand()
    {
        TheBotStartsWith(2, 3, 0, "spell_book", "bison", "forest_arrow"); // red 5, green 3 (damage 6), green 2

        Harness.Until(() => bot.HandCard.Count == 2);
        Assert.Equal(new[] { "spell_book", "forest_arrow" }, bot.HandCard);
        Assert.Equal(4, mine.Shield);

        Harness.Until(() => bot.HandCard.Count == 1);
        Assert.Equal("forest_arrow", bot.HandCard[0]);
        Assert.True(bot.Turn);
        Harness.Until(() => mine.Turn);
        Assert.Equal(4, mine.Shield);
        Assert.Equal(5, bot.HandCard.Count); // dealt again as its turn ends
    }

    [Fact]
    public void TheBotPlaysAndDiscardsTheCardAtTheHandIndexItsPolicyPicks()
    {
        TheBotStartsWith(0, 5, 0, "forest_arrow", "bison", "spell_book"); // green 2, green 3, red 5
        var agent = Object.FindObjectOfType<CardGameAgent>();

        agent.OnActionReceived(Decision(0, 1));
        Assert.Equal(new[] { "forest_arrow", "spell_book" }, bot.HandCard);

        agent.OnActionReceived(Decision(1, 1));
        Assert.Equal(new[] { "forest_arrow" }, bot.HandCard);
    }

    [Fact]
    public void ABotMatchAskedForWhileInAFreeMatchStartsOnceThatMatchIsLeft()
    {
        OnTheServer();
        me.CmdFindOrCreateFreeMatch();
        me.CmdCreateAgentMatch();
        Assert.Equal(MatchType.Free, me.currentMatch.matchType);

        me.CmdCancelFreeMatch();
        me.CmdCreateAgentMatch();

        Assert.Equal(MatchType.Agent, me.currentMatch.matchType);
    }

    [Fact]
    public void OnAThreeWayChoiceTheBotTakesTheColourItHasMostOfOverItsIncome()
    {
        TheBotStartsWith(2, 5, 1, "essence"); // red 2: +2 mana of a colour picked, and a card
        bot.RedIncome = bot.GreenIncome = bot.BlueIncome = 1;

        Harness.Until(() => bot.GreenMana != 5 || bot.BlueMana != 1);
        Assert.Equal(0, bot.RedMana);
        Assert.Equal(7, bot.GreenMana);
        Assert.Equal(1, bot.BlueMana);
        Assert.Single(bot.HandCard);
    }

    [Fact]
    public void TheBotDiscardsTheOpponentsFirstCardsAsManyAsItsCardSays()
    {
        TheBotStartsWith(0, 0, 4, "lost_magic"); // blue 4: the opponent discards two
        var hand = mine.HandCard.ToList();

        Harness.Until(() => mine.HandCard.Count == 3);
        Assert.Equal(hand.Skip(2), mine.HandCard);
        Assert.Equal(hand.Skip(2), me.HandCards);
    }

    [Fact]
    public void ACardThatDiscardsItsOwnHandEndsTheBotsTurnAtOnce()
    {
        TheBotStartsWith(0, 0, 2, "bison", "swap_potion", "spell_book"); // only swap_potion (blue 2) is paid for

        Harness.Until(() => mine.Turn, 4f);
        Assert.Equal(10, mine.Shield);
        Assert.Equal(0, bot.BlueMana);
    }

    [Fact]
    public void AChoiceLeftPendingWhenItsTurnPassedDoesNotStopTheBotOnItsNextTurn()
    {
        TheBotStartsWith(2, 0, 0, "essence");
        Harness.Until(() => bot.IncomeCard == "essence");
        manager.AgentSkipTurn("Agent"); // the turn passes before the bot picks, as the turn's timer passes it
        Harness.Frames(1.1f);
        me.SkipTurn();
        Assert.True(bot.Turn);
        BotHas(0, 3, 0, "bison");

        Harness.Until(() => mine.Shield == 4);
    }
}
