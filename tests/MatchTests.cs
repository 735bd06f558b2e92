// The match rules the free-match jobs (J21-J25, J27) rest on, through MatchMaker, MatchManager, PlayerData and
// AbilityManager as the server drives them: the game server of this process started, two players connected with
// the player prefab, a free match found and created through MatchMaker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using Model;
using UnityEngine;
using Xunit;

public class MatchTests
{
    /// <summary>
    /// Each wallet name is the key under which TwoPlayersInAFreeMatch finds its player's PlayerData
    /// in manager.GetPlayers(), so the two must differ.
    /// </summary>
    const string WalletA = "0xaaaa000000000000000000000000000000000001";
    const string WalletB = "0xbbbb000000000000000000000000000000000002";

    /// <summary>
    /// These fields are set by TwoPlayersInAFreeMatch, which every fact calls first. xUnit makes a
    /// new MatchTests for each fact, so no fact sees another's players or manager.
    /// </summary>
    Player a, b;
    MatchManager manager;
    PlayerData pa, pb;

    /// <summary>The server of the start (batch mode), two players connected, both in one free match.</summary>
    void TwoPlayersInAFreeMatch()
    {
        // Harness.Until then waits for the MatchMaker singleton, because CreateFreeMatch below
        // needs it.
        Harness.Start(batchMode: true);
        Harness.Until(() => MatchMaker.Instance != null);
        // A LocalizationManager is made only when none exists, so a later start in the same
        // process does not add a second one.
        if (LocalizationManager.Instance == null) new GameObject("LocalizationManager").AddComponent<LocalizationManager>();
        a = Connect(WalletA);
        b = Connect(WalletB);
        // a's call creates the free match and b's call joins it.
        // SecondPlayerJoinsTheFreeMatchAndBothAreDealtFive checks this through matchFull.
        MatchMaker.Instance.CreateFreeMatch(a);
        MatchMaker.Instance.CreateFreeMatch(b);
        // Both players are in one match, so a's match id is enough to find the shared
        // MatchManager. Assert.True fails the setup if the lookup finds nothing.
        Assert.True(MatchMaker.Instance.TryGetMatchManager(a.currentMatch.matchID, out manager));
        pa = manager.GetPlayers()[WalletA];
        pb = manager.GetPlayers()[WalletB];
    }

    /// <summary>Rock (a) beats scissors (b): a starts.</summary>
    void AStarts()
    {
        // Choice 0 is rock and 1 is scissors. Once both picks are in, the stone round ends at
        // once, with no clock, and the game starts with a's turn.
        a.CmdSendPlayerChoice(0);
        b.CmdSendPlayerChoice(1);
        Assert.True(manager.gameInProgress);
        Assert.True(pa.Turn);
    }

    static Player Connect(string wallet)
    {
        var conn = NetworkClient.ConnectAnother();
        // The wallet is set on the connection's player object before any match is created, because
        // the match keys its PlayerData by this name.
        var player = conn.identity.GetComponent<Player>();
        player.NetworkwalletName = wallet;
        return player;
    }

    /// <summary>Gives the player exactly these cards (server's hand and the player's synced hand).</summary>
    static void Hand(Player player, PlayerData data, params string[] cards)
    {
        // Both lists are cleared first so that no dealt card is left over. Server-side checks read
        // HandCard and client-side checks read HandCards, so the two must stay the same.
        data.HandCard.Clear();
        data.HandCard.AddRange(cards);
        player.HandCards.Clear();
        player.HandCards.AddRange(cards);
    }

    /// <summary>
    /// GetField returns null for an unknown name, and GetValue on null then throws a
    /// NullReferenceException. A renamed private field shows up as that exception, not as a failed
    /// assertion.
    /// </summary>
    static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    /// <summary>
    /// Invokes a method by name whatever its access, as with CmdOnChooseMade below; an unknown name
    /// throws in the same way.
    /// </summary>
    static void Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

    /// <summary>The first card of the deck file that has only this one ability.</summary>
    static Card CardWith(AbilityEffect effect, AbilityTarget target = AbilityTarget.Self) =>
        Host.MatchPrefabs.ServerDeck().cards.Select(c => c.card)
            .First(c => c.abilities.Count == 1 && c.abilities[0].effect == effect && c.abilities[0].target == target);

    /// <summary>
    /// The chained assignment gives red, green and blue the same amount.
    /// </summary>
    static void Mana(PlayerData data, int each) => data.RedMana = data.GreenMana = data.BlueMana = each;

    /// <summary>Game time passes in quarter-second frames (the server's clocks count whole seconds).</summary>
    static void Pass(float seconds)
    {
        // Frames of 0.25 s run until Time.time reaches the end, so Pass(1) runs four frames and
        // Pass(61) runs 244. This lets the whole-second server clocks tick without real waiting.
        float end = Time.time + seconds;
        while (Time.time < end) PlayerLoop.RunFrame(0.25f);
    }

    /// <summary>
    /// The Match record is looked up again each time; tests keep it in a local before the match
    /// ends so they can read matchFinished and winnerWallet afterwards.
    /// </summary>
    Match TheMatch => MatchMaker.Instance.matches.First(m => m.matchID == a.currentMatch.matchID);

    [Fact]
    public void SecondPlayerJoinsTheFreeMatchAndBothAreDealtFive()
    {
        TwoPlayersInAFreeMatch();

        Assert.True(TheMatch.matchFull);
        Assert.True(manager.stoneInProgress);
        Assert.Equal(5, pa.HandCard.Count);
        Assert.Equal(5, pb.HandCard.Count);
    }

    [Fact]
    public void DamageBreaksTheShieldBeforeTheCastle()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var card = CardWith(AbilityEffect.Damage, AbilityTarget.Opponent);
        int damage = card.abilities[0].value;
        Hand(a, pa, card.id, card.id);
        // Every colour gets twice the cost, so both copies can be paid whatever the card's colour.
        Mana(pa, 2 * card.coast);

        // The shield starts one above the card's damage. The first hit leaves shield 1 and health
        // unchanged at 30. The second spends that 1 on the shield and the rest on the castle: with
        // damage 5, health goes from 30 to 26, that is 31 − 5.
        pb.Shield = damage + 1;
        a.PlaceLocalCardOnTable(card.id);
        Assert.Equal((30, 1), (pb.Health, pb.Shield));

        a.PlaceLocalCardOnTable(card.id);
        Assert.Equal((31 - damage, 0), (pb.Health, pb.Shield));
        // The opponent values on a's synced Player must match the server's PlayerData after the
        // hit.
        Assert.Equal((31 - damage, 0), (a.opponentHealth, a.opponentShield));
    }

    [Fact]
    public void ACardIsPaidFromItsOwnColourAndNeedsEnoughOfIt()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var card = CardWith(AbilityEffect.Damage, AbilityTarget.Opponent);
        Hand(a, pa, card.id, card.id);
        // Each colour holds exactly the cost, so the first play empties the card's colour and
        // leaves the other two. With cost 3 that is 0, 3 and 3, summing to 6.
        Mana(pa, card.coast);

        a.PlaceLocalCardOnTable(card.id);
        // The array is in red, green, blue order so that (int)card.type indexes the card's own
        // colour.
        int[] mana = { pa.RedMana, pa.GreenMana, pa.BlueMana };
        Assert.Equal(0, mana[(int)card.type]);
        Assert.Equal(2 * card.coast, mana.Sum());

        // The second copy has no mana left in its colour. Castle plus shield must stay the same,
        // and the card must stay in the hand.
        int health = pb.Health + pb.Shield;
        a.PlaceLocalCardOnTable(card.id);
        Assert.Equal(health, pb.Health + pb.Shield);
        Assert.Equal(new[] { card.id }, pa.HandCard);
    }

    [Fact]
    public void AChoiceCardHoldsTheTurnUntilAnOptionIsChosen()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var card = CardWith(AbilityEffect.SelectChoise);
        var blue = card.abilities[0].choices[2];
        Hand(a, pa, card.id);
        Mana(pa, card.coast);

        a.PlaceLocalCardOnTable(card.id);
        // While the choice is open, the played card is parked as IncomeCard and the turn does not
        // pass.
        Assert.Equal(card.id, pa.IncomeCard);
        Assert.True(pa.Turn);

        Call(a, "CmdOnChooseMade", blue);
        // If the card is blue, its cost emptied blue, so after the choice blue holds just the
        // option's value. Otherwise blue still holds the cost plus the value, so the cost is
        // subtracted before comparing.
        Assert.Equal(blue.value, pa.BlueMana - (card.type == CardType.Blue ? 0 : card.coast));
        Assert.Single(pa.HandCard);
        Assert.Equal("", pa.IncomeCard);
    }

    [Fact]
    public void ADiscardCardDestroysTheChosenOpponentCards()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var card = CardWith(AbilityEffect.DiscardCard, AbilityTarget.Opponent);
        int n = card.abilities[0].value;
        Hand(a, pa, card.id, card.id);
        Mana(pa, card.coast);
        // The expected remainder of b's hand is every card after the first n, the ones the indices
        // below select.
        var kept = pb.HandCard.Skip(n).ToList();

        a.PlaceLocalCardOnTable(card.id);
        Assert.Equal(n, pa.IncomeCardValue);
        // The indices are 0 to n−1, then a second 0 and an index of 9 that is past b's hand. Only
        // the first n cards may go: with n = 2, the list is 0, 1, 0, 9, and two of b's five cards
        // are removed.
        a.CmdDissolveMultipleCards(Enumerable.Range(0, n).Append(0).Append(9).ToArray());

        Assert.Equal(kept, pb.HandCard);
        Assert.Equal(kept, b.HandCards.ToList());
        Assert.Equal("", pa.IncomeCard);
        Assert.True(pa.Turn);
    }

    [Fact]
    public void DiscardingTheWholeOwnHandEndsTheTurn()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        Pass(1);
        var card = CardWith(AbilityEffect.DiscardCardTrigger);
        // Playing the trigger card throws out the rest of a's own hand, here the two named cards.
        Hand(a, pa, card.id, "bison", "essence");
        Mana(pa, card.coast);

        a.PlaceLocalCardOnTable(card.id);

        // The whole hand gone ends a's turn. a is refilled to five, and the discarded cards land
        // in the manager's private discard pile.
        Assert.True(pb.Turn);
        Assert.Equal(5, pa.HandCard.Count);
        Assert.Contains("essence", Field<List<string>>(manager, "discardDeck"));
    }

    [Fact]
    public void DiscardingAnOwnCardKeepsTheTurnAndTheMana()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        Hand(a, pa, "bison", "essence");

        a.DropLocalCard("bison");

        Assert.Equal(new[] { "essence" }, pa.HandCard);
        // Starting mana is 3 in each colour, and dropping a card must neither spend it nor pass
        // the turn.
        Assert.Equal((3, 3, 3), (pa.RedMana, pa.GreenMana, pa.BlueMana));
        Assert.Contains("bison", Field<List<string>>(manager, "discardDeck"));
        Assert.True(pa.Turn);
    }

    [Fact]
    public void EndingTheTurnRefillsTheHandToFiveAndGivesTheOpponentItsIncome()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        Pass(1);
        Hand(a, pa, "bison", "essence");

        a.SkipTurn();

        Assert.True(pb.Turn);
        Assert.Equal(5, pa.HandCard.Count);
        // b's mana reads 3, 3, 3 once the turn is handed over, with b's income applied.
        Assert.Equal((3, 3, 3), (pb.RedMana, pb.GreenMana, pb.BlueMana));
    }

    [Fact]
    public void AnEmptyDeckIsRefilledFromTheDiscardPileWithoutDuplicates()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var deck = Field<List<string>>(manager, "matchDeck");
        var discard = Field<List<string>>(manager, "discardDeck");
        // The deck is left with one known card, and the discard pile holds a duplicate, so the
        // refill can be checked for dropped copies.
        deck.Clear();
        deck.Add("forest_arrow");
        discard.AddRange(new[] { "bison", "bison", "essence" });

        // The one deck card is dealt. The deck is then rebuilt from the discard pile with the
        // duplicate bison removed, and the pile is left empty.
        manager.DealCardsToPlayer(1, pa);

        Assert.Equal("forest_arrow", pa.HandCard.Last());
        // The ids are sorted before comparing, so the check does not depend on the order the
        // refill leaves them in.
        Assert.Equal(new[] { "bison", "essence" }, Field<List<string>>(manager, "matchDeck").OrderBy(id => id));
        Assert.Empty(Field<List<string>>(manager, "discardDeck"));
    }

    [Fact]
    public void ACastleAtZeroLosesAndBothPlayersCanStartANewMatch()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var match = TheMatch;
        var card = CardWith(AbilityEffect.Damage, AbilityTarget.Opponent);
        Hand(a, pa, card.id);
        Mana(pa, card.coast);
        pb.Shield = 0;
        // With no shield and 1 health, any damage card brings b's castle to zero.
        pb.Health = 1;
        var console = Console.Out;
        var backend = new System.IO.StringWriter();
        // The metrics line may be written from another thread, so the capturing writer is wrapped
        // in TextWriter.Synchronized. The finally block restores the console even when the wait
        // fails.
        Console.SetOut(TextWriter.Synchronized(backend));

        try
        {
            a.PlaceLocalCardOnTable(card.id);
            // After two frames, Until waits until a line for WalletA's metrics carries a clean
            // match win.
            Pass(0.5f);
            // the winner's match metrics pushed to the back end
            Harness.Until(() => backend.ToString().Split('\n').Any(l => l.StartsWith("[metrics] " + WalletA) && l.Contains("\"cleanMatchWin\":1")));
        }
        finally { Console.SetOut(console); }

        Assert.True(match.matchFinished);
        Assert.Equal(WalletA, match.winnerWallet);
        Assert.False(manager.gameInProgress);
        // After the finished match both players must be free to match again: b creates a match and
        // a joins it.
        MatchMaker.Instance.CreateFreeMatch(b);
        MatchMaker.Instance.CreateFreeMatch(a);
        Assert.True(a.currentMatch.matchFull);
        Assert.Equal(a.currentMatch, b.currentMatch);
    }

    [Fact]
    public void ACastleBuiltToFiftyWins()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var match = TheMatch;
        var card = CardWith(AbilityEffect.Heal);
        Hand(a, pa, card.id);
        Mana(pa, card.coast);
        // Health is set one heal short of 50, so playing the card reaches exactly 50.
        pa.Health = 50 - card.abilities[0].value;

        a.PlaceLocalCardOnTable(card.id);
        Pass(0.5f);

        Assert.Equal(WalletA, match.winnerWallet);
    }

    [Fact]
    public void SurrenderGivesTheOpponentTheWin()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var match = TheMatch;

        b.SurrenderTheMatch();
        Pass(0.5f);

        Assert.Equal(WalletA, match.winnerWallet);
    }

    [Fact]
    public void AStoneTieIsReplayed()
    {
        TwoPlayersInAFreeMatch();

        a.CmdSendPlayerChoice(0);
        // Both pick rock, so the stone round stays open and both choices are reset to −1.
        b.CmdSendPlayerChoice(0);
        Assert.True(manager.stoneInProgress);
        Assert.Equal((-1, -1), (pa.ChoiceState, pb.ChoiceState));

        a.CmdSendPlayerChoice(0);
        // Choice 2 beats rock, so the replay gives b the turn.
        b.CmdSendPlayerChoice(2);
        Assert.True(pb.Turn);
        Assert.False(pa.Turn);
    }

    [Fact]
    public void WhenOnlyOnePlayerPicksAStoneThatPlayerStartsAfterTheClock()
    {
        TwoPlayersInAFreeMatch();

        b.CmdSendPlayerChoice(1);
        // Only b picked, and after 61 seconds the stone clock has started the game with b.
        Pass(61);

        Assert.True(manager.gameInProgress);
        Assert.True(pb.Turn);
    }

    [Fact]
    public void AStonePickMadeAfterTheClockStartedTheMatchChangesNoTurn()
    {
        TwoPlayersInAFreeMatch();
        b.CmdSendPlayerChoice(1);
        Pass(61);

        // This pick comes after the game has started, so it must not move the turn back to a.
        a.CmdSendPlayerChoice(0); // rock would have beaten b's scissors

        Assert.True(pb.Turn);
        Assert.False(pa.Turn);
    }

    [Fact]
    public void WhenNobodyPicksAStoneAfterATieTheMatchEndsInADraw()
    {
        TwoPlayersInAFreeMatch();
        var match = TheMatch;
        a.CmdSendPlayerChoice(0);
        b.CmdSendPlayerChoice(0);

        // The tie leaves the stone round open, and 181 seconds with no pick end the match with no
        // player's wallet as winner.
        Pass(181);

        Assert.True(match.matchFinished);
        Assert.Equal("0x0000000000000000000000000000000000000000", match.winnerWallet);
    }

    [Fact]
    public void WhenNobodyPicksAStoneTheMatchEndsInADraw()
    {
        TwoPlayersInAFreeMatch();
        var match = TheMatch;

        Pass(181);

        Assert.True(match.matchFinished);
        Assert.Equal("0x0000000000000000000000000000000000000000", match.winnerWallet);
    }

    [Fact]
    public void TheTurnPassesWhenItsClockRunsOut()
    {
        TwoPlayersInAFreeMatch();
        AStarts();

        // The idle turn runs out within 61 seconds, and a's hand is refilled to five as at any end
        // of turn.
        Pass(61);

        Assert.True(pb.Turn);
        Assert.Equal(5, pa.HandCard.Count);
    }

    [Fact]
    public void APlayerWhoDoesNothingForThreeTurnsLoses()
    {
        TwoPlayersInAFreeMatch();
        AStarts();
        var match = TheMatch;

        // a starts, so as idle turns alternate a reaches its third missed turn before b does. The
        // 302 seconds cover that span, and b is expected to win.
        Pass(302);

        Assert.Equal(WalletB, match.winnerWallet);
    }
}
