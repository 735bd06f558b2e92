// The host's GameSpectator scene (the view of a match the local player watches) and the lobby's panel of a running match
// where watching starts (DetailsGameMatch): the game's real components on the objects its code finds by name, with the
// references it reads wired (both players' stats, the turn, the hands as card backs, the table, the emotes, the castles,
// the result); the rest are the engine's blank placeholders.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds the GameSpectator scene's objects. Each root made through Bootstrap.Root goes into a
    /// local list, and children are hung under it. Prefabs.Wire then hands each component its
    /// references under the field name given as a string. The whole list is switched on at the end.
    /// Card and MatchDetails make their templates on the first call and keep them in static fields,
    /// so every later call, including later loads of the scene, gets the same object back. Panel is
    /// the shared helper for the hidden turn, outcome and winner panels of both sides.
    /// </summary>
    public static class SpectatorScene
    {
        /// <summary>
        /// Templates built by Card and MatchDetails; null until the first call, then returned
        /// unchanged on every later call.
        /// </summary>
        static GameObject card, details;

        public static void Make(Scene scene)
        {
            // Every root made by Bootstrap.Root is collected here, so all of them can be switched
            // on together at the end.
            var roots = new List<GameObject>();
            var canvas = Bootstrap.Root("SpectatorCanvas", roots);
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasShake>();

            // Stats: the first player's numbers (player1*, bottom) and the second's (player2*, top), the turn, the result.
            var stats = Bootstrap.Child(canvas, "SpectatorStatsUiManager").AddComponent<SpectatorStatsUiManager>();
            // Each of the eighteen names is both the wired field and the name of a blank text
            // child under the stats object; for example "player2Shield" makes a text child
            // "player2Shield" and wires it to the field of that name.
            foreach (var field in new[] { "player1RedMana", "player1GreenMana", "player1BlueMana", "player1RedIncome", "player1GreenIncome",
                         "player1BlueIncome", "player1Health", "player1Shield", "player1WalletName", "player2RedMana", "player2GreenMana",
                         "player2BlueMana", "player2RedIncome", "player2GreenIncome", "player2BlueIncome", "player2Health", "player2Shield",
                         "player2WalletName" })
                Prefabs.Wire(stats, field, Prefabs.Text(stats.transform, field, ""));
            // The turn and time texts sit inside TurnZone, which starts hidden and is itself wired
            // as turnZone.
            var turn = Bootstrap.Child(stats.gameObject, "TurnZone");
            Prefabs.Wire(stats, "currentTurn", Prefabs.Text(turn.transform, "currentTurn", ""));
            Prefabs.Wire(stats, "currentTime", Prefabs.Text(turn.transform, "currentTime", ""));
            turn.SetActive(false);
            Prefabs.Wire(stats, "turnZone", turn);
            // "player" stands for the first player and "opponent" for the second; for example,
            // side "opponent" wires opponentWinnerPanelObject with the title "The second player
            // wins".
            foreach (var side in new[] { "player", "opponent" })
            {
                Prefabs.Wire(stats, side + "ShowTurnEffect", Panel(stats.gameObject, side + "ShowTurnEffect", side == "player" ? "First player's turn" : "Second player's turn"));
                // The outcome panel is passed a null text, so Panel gives it no Title child.
                Prefabs.Wire(stats, side + "OutcomeEffectPanel", Panel(stats.gameObject, side + "OutcomeEffectPanel", null));
                Prefabs.Wire(stats, side + "WinnerPanelObject", Panel(stats.gameObject, side + "WinnerPanelObject", side == "player" ? "The first player wins" : "The second player wins"));
            }
            GameScene.Effects(stats.gameObject, canvas);

            // Cards: both hands as card backs, the table, the deck, the stake, the spectator count, the emotes, the leave button.
            var cards = Bootstrap.Child(canvas, "SpectatorCardUIManager").AddComponent<SpectatorCardUIManager>();
            Bootstrap.Child(cards.gameObject, "vfxClearTableCard").AddComponent<ClearTableCardManager>();
            var hand = Bootstrap.Child(cards.gameObject, "PlayerHand");
            hand.AddComponent<UIPlayerHand>();
            // The hands, table and deck transforms are set directly on the card manager's fields
            // rather than through Wire.
            cards.handTransform = hand.transform;
            var opponent = Bootstrap.Child(cards.gameObject, "OpponentHand");
            opponent.AddComponent<UIOpponentHand>();
            cards.opponentTransform = opponent.transform;
            cards.tableHandTransform = Bootstrap.Child(cards.gameObject, "Table").transform;
            cards.deckTransform = Bootstrap.Child(cards.gameObject, "Deck").transform;
            Prefabs.Wire(cards, "deckCount", Prefabs.Text(cards.deckTransform, "DeckCount", ""));
            // The spectator count starts hidden; its Count text and the holder itself are wired
            // separately, the holder as spectatorCountObject.
            var watching = Bootstrap.Child(cards.gameObject, "SpectatorCount");
            Prefabs.Wire(cards, "spectatorCount", Prefabs.Text(watching.transform, "Count", ""));
            watching.SetActive(false);
            Prefabs.Wire(cards, "spectatorCountObject", watching);
            var bet = Bootstrap.Child(cards.gameObject, "Bet");
            Prefabs.Wire(cards, "betText", Prefabs.Text(bet.transform, "BetValue", ""));
            Prefabs.Wire(cards, "betObject", bet);
            // The table card uses this scene's own SpectatorCard template, while both hands use
            // GameScene's card backs, so neither hand shows a card face.
            Prefabs.Wire(cards, "cardPrefab", Card());
            Prefabs.Wire(cards, "cardPlayerPrefab", GameScene.CardBack());
            Prefabs.Wire(cards, "cardOpponentPrefab", GameScene.CardBack());
            Prefabs.Wire(cards, "smileReceiverPrefab", Emotes.Receiver());
            // The two emote anchors are made from the names PlayerSmile and OpponentSmile under
            // the card manager's object.
            Prefabs.Wire(cards, "playerSpawnAnchor", Emotes.Anchor(cards.gameObject, "PlayerSmile"));
            Prefabs.Wire(cards, "opponentSpawnAnchor", Emotes.Anchor(cards.gameObject, "OpponentSmile"));
            var leave = Bootstrap.Child(canvas, "LeaveButton");
            Prefabs.Text(leave.transform, "Label", "Leave");
            // Leave has no wired field; its only link is the click listener calling
            // LeaveSpectatorMatch on the card manager.
            leave.AddComponent<Button>().onClick.AddListener(cards.LeaveSpectatorMatch);

            // The castle manager is a root of its own, outside the canvas, with its two spawn
            // points as the children PlayerCastle and OpponentCastle.
            var castles = Bootstrap.Root("SpectatorCastleBattleManager", roots).AddComponent<SpectatorCastleBattleManager>();
            Prefabs.Wire(castles, "castleSkinDatabase", LobbyCastles.Database());
            Prefabs.Wire(castles, "playerSpawnPoint", Bootstrap.Child(castles.gameObject, "PlayerCastle").transform);
            Prefabs.Wire(castles, "opponentSpawnPoint", Bootstrap.Child(castles.gameObject, "OpponentCastle").transform);
            Bootstrap.Root("PlayGameSound", roots).AddComponent<PlayGameSound>();

            // Switching the roots on is the last step, after every component is added and every
            // reference is wired.
            foreach (var root in roots) root.SetActive(true);
        }

        /// <summary>The lobby's panel of a running match (MatchRow's showPlayersPrefab): both players' castles (through its
        /// SpectatorCastleBattleManager), wallets and wins/draws/losses, and the button that starts watching.</summary>
        public static GameObject MatchDetails()
        {
            // Returns the template made by the first call, so the parts below are built only once.
            if (details != null) return details;
            details = Prefabs.Template("DetailsGameMatch");
            details.AddComponent<RectTransform>();
            var castles = Bootstrap.Child(details, "Castles");
            // The castle display and the DetailsGameMatch panel both sit on the template's root
            // object, while the castles they show go under its Castles child.
            var display = details.AddComponent<SpectatorCastleBattleManager>();
            Prefabs.Wire(display, "castleSkinDatabase", LobbyCastles.Database());
            Prefabs.Wire(display, "playerSpawnPoint", Bootstrap.Child(castles, "PlayerCastle").transform);
            Prefabs.Wire(display, "opponentSpawnPoint", Bootstrap.Child(castles, "OpponentCastle").transform);
            var panel = details.AddComponent<DetailsGameMatch>();
            Prefabs.Wire(panel, "castlesPanel", castles);
            var loading = Bootstrap.Child(details, "Loading");
            Prefabs.Text(loading.transform, "Label", "Loading...");
            Prefabs.Wire(panel, "loadingPanel", loading);
            // These eight texts hang under Castles, the object wired as castlesPanel, next to the
            // two castle spawn points.
            foreach (var field in new[] { "playerWalletText", "opponentWalletText", "playerWinText", "playerDrawText", "playerLostText",
                         "opponentWinText", "opponentDrawText", "opponentLostText" })
                Prefabs.Wire(panel, field, Prefabs.Text(castles.transform, field, ""));
            var watch = Bootstrap.Child(details, "Watch");
            Prefabs.Text(watch.transform, "Label", "Watch");
            Prefabs.Wire(panel, "spectatorStartMatchButton", watch.AddComponent<Button>());
            var close = Bootstrap.Child(details, "Close"); // DetailsGameMatch.ClosePrefab
            Prefabs.Text(close.transform, "Label", "Close");
            close.AddComponent<Button>();
            return details;
        }

        /// <summary>
        /// Makes a hidden child of parent, with a Title text only when text is not null, and
        /// returns it for the caller to wire.
        /// </summary>
        static GameObject Panel(GameObject parent, string name, string text)
        {
            var go = Bootstrap.Child(parent, name);
            if (text != null) Prefabs.Text(go.transform, "Title", text);
            go.SetActive(false);
            return go;
        }

        /// <summary>A card on the table: its texts, its canvas and the play effect found by name.</summary>
        static GameObject Card()
        {
            // Built on the first call and reused afterwards, so every wiring of cardPrefab gets
            // the same object with Title and Coast texts and a vfxPlayCard child holding
            // PlayCardManager.
            if (card != null) return card;
            card = Prefabs.Template("SpectatorCard");
            card.AddComponent<RectTransform>();
            card.AddComponent<Canvas>();
            var view = card.AddComponent<SpectatorCard>();
            Prefabs.Wire(view, "title", Prefabs.Text(card.transform, "Title", ""));
            Prefabs.Wire(view, "coast", Prefabs.Text(card.transform, "Coast", ""));
            Bootstrap.Child(card, "vfxPlayCard").AddComponent<PlayCardManager>();
            return card;
        }
    }
}
