// The host's Game scene (the match screen) and its addressable panels (the stone game, the waiting timer): the game's
// real components on the objects its code finds by name, with the references it reads wired (the castles from
// Assets/Addressables/CastleSkinDatabase.json, one plain object per castle); the rest are the engine's blank placeholders.
using System.Collections.Generic;
using System.IO;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class GameScene
    {
        static GameObject card, cardBack, popup;

        public static void Make(Scene scene)
        {
            Addressables.RegisterFactory("StoneGame", StonePanel);
            Addressables.RegisterFactory("LoseTimeGame", LoseTimePanel);
            var roots = new List<GameObject>();

            // The canvas shakes and shows the outcome (GameStatsUIManager finds it as "GameCanvas").
            var canvas = Bootstrap.Root("GameCanvas", roots);
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasShake>();
            var outcome = canvas.AddComponent<GameOutcomePanel>();
            var back = Bootstrap.Child(canvas, "BackToLobby");
            Prefabs.Text(back.transform, "Label", "Back to lobby");
            back.SetActive(false);
            Prefabs.Wire(outcome, "backToLobbyButton", back);
            foreach (var (field, text) in new[] { ("playerWinnerPanelObject", "Victory"), ("opponentWinnerPanelObject", "Defeat") })
            {
                var panel = Bootstrap.Child(canvas, field);
                Prefabs.Text(panel.transform, "Title", text);
                panel.SetActive(false);
                Prefabs.Wire(outcome, field, panel);
            }

            // Stats: both sides' numbers, the turn clock, the effect objects found by name.
            var stats = Bootstrap.Child(canvas, "GameStatsUIManager").AddComponent<GameStatsUIManager>();
            foreach (var field in new[] { "player1RedMana", "player1GreenMana", "player1BlueMana", "player1RedIncome", "player1GreenIncome",
                         "player1BlueIncome", "player1Health", "player1Shield", "player1WalletName", "player2RedMana", "player2GreenMana",
                         "player2BlueMana", "player2RedIncome", "player2GreenIncome", "player2BlueIncome", "player2Health", "player2Shield",
                         "player2WalletName", "currentTurn", "walletTurn", "currentTime" })
                Prefabs.Wire(stats, field, Prefabs.Text(stats.transform, field, ""));
            Bootstrap.Child(stats.gameObject, "VFXActionEffect").AddComponent<SkipTurnManager>();
            Bootstrap.Child(stats.gameObject, "VFXActionAfterCard").AddComponent<SkipTurnManager>();
            Effects(stats.gameObject, canvas);

            // Cards: the hands, the table, the deck, the discard panel.
            var cards = Bootstrap.Child(canvas, "GameCardUIManager").AddComponent<GameCardUIManager>();
            Bootstrap.Child(cards.gameObject, "vfxClearTableCard").AddComponent<ClearTableCardManager>();
            var hand = Bootstrap.Child(cards.gameObject, "PlayerHand");
            hand.AddComponent<UIPlayerHand>();
            cards.handCanvas = hand.AddComponent<CanvasGroup>();
            cards.handTransform = stats.handTransform = hand.transform;
            var opponent = Bootstrap.Child(cards.gameObject, "OpponentHand");
            opponent.AddComponent<UIOpponentHand>();
            cards.opponentCanvas = opponent.AddComponent<CanvasGroup>();
            cards.opponentTransform = opponent.transform;
            var table = Bootstrap.Child(cards.gameObject, "Table");
            table.AddComponent<Collider2D>().tag = "DropZone"; // a card dragged onto the table enters its trigger
            cards.tableHandTransform = table.transform;
            cards.deckTransform = Bootstrap.Child(cards.gameObject, "Deck").transform;
            Prefabs.Wire(cards, "deckCount", Prefabs.Text(cards.deckTransform, "DeckCount", ""));
            var discard = Bootstrap.Child(cards.gameObject, "DiscardPanel");
            Prefabs.Wire(cards, "discardValue", Prefabs.Text(discard.transform, "DiscardValue", ""));
            discard.SetActive(false);
            Prefabs.Wire(cards, "discardPanel", discard);
            Prefabs.Wire(cards, "cardPrefab", Card());
            Prefabs.Wire(cards, "cardOpponentPrefab", CardBack());
            Emotes.Make(canvas, cards);
            Prefabs.Wire(cards, "achievementPopupPrefab", AchievementPopup());
            Prefabs.Wire(cards, "achievementPopupParent", cards.transform);

            var drag = Bootstrap.Root("DragManager", roots).AddComponent<DragManager>();
            Prefabs.Wire(drag, "currentlyDragging", null); // no card is dragged or opened yet
            Prefabs.Wire(drag, "currentlyOpenedCard", null);
            var alerts = Bootstrap.Root("GameAlertManager", roots);
            var alertPanel = Bootstrap.Child(alerts, "AlertPanel");
            var alertManager = alerts.AddComponent<GameAlertManager>();
            Prefabs.Wire(alertManager, "alertText", Prefabs.Text(alertPanel.transform, "AlertText", ""));
            Prefabs.Wire(alertManager, "alertPanel", alertPanel);
            var castles = Bootstrap.Root("CastleBattleDisplayManager", roots).AddComponent<CastleBattleDisplayManager>();
            var skins = JsonUtility.FromJson<CastleSkinDatabase>(File.ReadAllText(Path.Combine(Application.dataPath, "Addressables", "CastleSkinDatabase.json")));
            foreach (var skin in skins.castles)
                Addressables.RegisterFactory("Castles/" + skin.castleName, () => new GameObject("Castle " + skin.castleName));
            Prefabs.Wire(castles, "castleSkinDatabase", skins);
            Prefabs.Wire(castles, "playerSpawnPoint", Bootstrap.Child(castles.gameObject, "PlayerCastle").transform);
            Prefabs.Wire(castles, "opponentSpawnPoint", Bootstrap.Child(castles.gameObject, "OpponentCastle").transform);
            Bootstrap.Root("PlayGameSound", roots).AddComponent<PlayGameSound>();
            LobbySettings.Make(canvas, roots);

            foreach (var root in roots) root.SetActive(true);
        }

        /// <summary>Both sides' effect objects, found by name: mana and income, health and shield, explosion and heal.</summary>
        public static void Effects(GameObject stats, GameObject canvas)
        {
            foreach (var side in new[] { "Player", "Opponent" })
            {
                foreach (var colour in new[] { "Red", "Green", "Blue" })
                {
                    Bootstrap.Child(stats, side + colour + "Mana").AddComponent<ManaEffect>();
                    Bootstrap.Child(stats, side + colour + "Income").AddComponent<IncomeEffect>();
                }
                Bootstrap.Child(stats, side + "Health").AddComponent<DamageHealthEffect>();
                Bootstrap.Child(stats, side + "Shield").AddComponent<DamageShieldEffect>();
                Bootstrap.Child(canvas, "vfxExplosion" + side).AddComponent<ExplosionEffectManager>();
                Bootstrap.Child(canvas, "vfxHeal" + side).AddComponent<HealEffectManager>();
            }
        }

        /// <summary>The achievement level-up popup: its message and its fading canvas.</summary>
        static GameObject AchievementPopup()
        {
            if (popup != null) return popup;
            popup = Prefabs.Template("AchievementPopup");
            var ui = popup.AddComponent<AchievementPopupUI>();
            Prefabs.Wire(ui, "achievementNameTxt", Prefabs.Text(popup.transform, "Message", ""));
            Prefabs.Wire(ui, "canvasGroup", popup.AddComponent<CanvasGroup>());
            return popup;
        }

        /// <summary>A card of the hand and the table: its texts, its canvas and the play effect found by name.</summary>
        static GameObject Card()
        {
            if (card != null) return card;
            card = Prefabs.Template("UICard");
            card.AddComponent<RectTransform>();
            card.AddComponent<CanvasGroup>();
            card.AddComponent<Canvas>();
            var ui = card.AddComponent<UICard>();
            Prefabs.Wire(ui, "title", Prefabs.Text(card.transform, "Title", ""));
            Prefabs.Wire(ui, "coast", Prefabs.Text(card.transform, "Coast", ""));
            Bootstrap.Child(card, "vfxPlayCard").AddComponent<PlayCardManager>();
            Bootstrap.Child(card, "vfxPlayTurnEffect").AddComponent<PlayCardManager>();
            return card;
        }

        /// <summary>The back of a card in a hand (an opponent's, or either for a spectator).</summary>
        internal static GameObject CardBack()
        {
            if (cardBack != null) return cardBack;
            cardBack = Prefabs.Template("CardBack");
            cardBack.AddComponent<RectTransform>();
            cardBack.AddComponent<CanvasGroup>();
            cardBack.AddComponent<global::CardBack>();
            return cardBack;
        }

        /// <summary>The rock/paper/scissors panel (DialogManager's "StoneGame" address).</summary>
        static GameObject StonePanel()
        {
            var go = new GameObject("StoneGame");
            go.SetActive(false);
            var stone = go.AddComponent<StoneGame>();
            Prefabs.Wire(stone, "notificationAlert", Prefabs.Text(go.transform, "Alert", ""));
            Prefabs.Wire(stone, "timerCounter", Prefabs.Text(go.transform, "Timer", ""));
            var effects = Bootstrap.Child(go, "ComponentObjects"); // a draw stops the effects found under it by name
            Prefabs.Wire(stone, "rockEffect", Bootstrap.Child(effects, "Rock"));
            Prefabs.Wire(stone, "scissorsEffect", Bootstrap.Child(effects, "Scissors"));
            Prefabs.Wire(stone, "paperEffect", Bootstrap.Child(effects, "Paper"));
            go.SetActive(true);
            return go;
        }

        /// <summary>The waiting timer of a player who does not act (DialogManager's "LoseTimeGame" address).</summary>
        static GameObject LoseTimePanel()
        {
            var go = new GameObject("LoseTimeGame");
            go.SetActive(false);
            go.AddComponent<GameLosePlayerTimer>().timerText = Prefabs.Text(go.transform, "Timer", "");
            go.SetActive(true);
            return go;
        }
    }
}
