// The host's Tutorial scene (the offline lesson, loaded by MatchLoader from the lobby's tutorial menu): TutorialManager
// with the panel, texts, buttons, hands and card prefabs it reads, TutorialDragManager, and the objects its code finds
// by name ("GameCanvas" with the outcome panel, the effect objects); the rest are the engine's blank placeholders.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Builds the Tutorial scene's objects. The GameCanvas root carries the shake, the outcome
    /// panel and the TutorialManager. The manager's panel, buttons, mana and shield texts, hands,
    /// table and deck are made as children and handed to it through Prefabs.Wire by field name.
    /// Several lines read a field right after Wire sets it (tutorialText, nextButton, buttonText,
    /// choosePanel, OpponentBrokenShiled), so each Wire must stay before its use. Card and CardBack
    /// build their templates once and keep them in static fields, and the roots are switched on
    /// together as the last step.
    /// </summary>
    public static class TutorialScene
    {
        /// <summary>
        /// Templates of the lesson's card and of the opponent's card back; null until first built,
        /// then returned as they are.
        /// </summary>
        static GameObject card, cardBack;

        public static void Make(Scene scene)
        {
            var roots = new List<GameObject>();

            // The canvas shakes and shows the victory; its button leads back to the lobby.
            var canvas = Bootstrap.Root("GameCanvas", roots);
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasShake>();
            // GameOutcomePanel sits on the canvas itself and is given the back button and the
            // victory panel, both hidden at first.
            var outcome = canvas.AddComponent<GameOutcomePanel>();
            var back = Bootstrap.Child(canvas, "BackToLobby");
            Prefabs.Text(back.transform, "Label", "Back to lobby");
            // The back button calls ReturnToLobbyFromTutorial on the outcome panel; it starts
            // hidden and is wired as backToLobbyButton.
            back.AddComponent<Button>().onClick.AddListener(outcome.ReturnToLobbyFromTutorial);
            back.SetActive(false);
            Prefabs.Wire(outcome, "backToLobbyButton", back);
            var victory = Bootstrap.Child(canvas, "Victory");
            Prefabs.Text(victory.transform, "Title", "Victory");
            victory.SetActive(false);
            Prefabs.Wire(outcome, "playerWinnerPanelObject", victory);

            // The lesson: its panel (text and next button), the mana and the opponent's castle, the hands and the deck.
            var tutorial = Bootstrap.Child(canvas, "TutorialManager").AddComponent<TutorialManager>();
            var panel = Bootstrap.Child(tutorial.gameObject, "TutorialPanel");
            panel.AddComponent<RectTransform>();
            Prefabs.Wire(tutorial, "tutorialCanvasGroup", panel.AddComponent<CanvasGroup>());
            Prefabs.Wire(tutorial, "tutorialText", Prefabs.Text(panel.transform, "TutorialText", ""));
            // tutorialText is read back from the manager here, so this line depends on the Wire
            // above having set it; the text's object also gets CustomLocalizedText.
            tutorial.tutorialText.gameObject.AddComponent<CustomLocalizedText>();
            var next = Bootstrap.Child(panel, "NextButton");
            Prefabs.Wire(tutorial, "nextButton", next.AddComponent<Button>());
            // NextStep is bound through the nextButton field, which the Wire just above has set.
            tutorial.nextButton.onClick.AddListener(tutorial.NextStep);
            Prefabs.Wire(tutorial, "buttonText", Prefabs.Text(next.transform, "Label", ""));
            tutorial.buttonText.gameObject.AddComponent<CustomLocalizedText>();
            Prefabs.Wire(tutorial, "fader", Bootstrap.Child(canvas, "Fader"));
            var timer = Bootstrap.Child(canvas, "TurnTimer");
            Prefabs.Text(timer.transform, "Label", "End turn");
            // The turn timer is a button of its own; a click calls NextTimerStep, not NextStep.
            timer.AddComponent<Button>().onClick.AddListener(tutorial.NextTimerStep);

            // The choice after "essence": each button closes the panel and goes on.
            Prefabs.Wire(tutorial, "choosePanel", Bootstrap.Child(canvas, "ChoosePanel"));
            // All three colour buttons do the same thing: whichever is clicked, the choose panel
            // closes and NextStep runs, so the colour picked does not change what follows here.
            foreach (var colour in new[] { "Red", "Green", "Blue" })
            {
                var button = Bootstrap.Child(tutorial.choosePanel, colour);
                Prefabs.Text(button.transform, "Label", colour);
                button.AddComponent<Button>().onClick.AddListener(() => { tutorial.choosePanel.SetActive(false); tutorial.NextStep(); });
            }
            // Hidden after its buttons are made, so the choose panel starts closed.
            tutorial.choosePanel.SetActive(false);

            // The player's three mana texts start at 2; the opponent's health and shield texts
            // start blank.
            Prefabs.Wire(tutorial, "redPlayerMana", Prefabs.Text(canvas.transform, "PlayerRedMana", "2"));
            Prefabs.Wire(tutorial, "greenPlayerMana", Prefabs.Text(canvas.transform, "PlayerGreenMana", "2"));
            Prefabs.Wire(tutorial, "bluePlayerMana", Prefabs.Text(canvas.transform, "PlayerBlueMana", "2"));
            Prefabs.Wire(tutorial, "HealthOpponentText", Prefabs.Text(canvas.transform, "OpponentHealth", ""));
            Prefabs.Wire(tutorial, "ShieldOpponentText", Prefabs.Text(canvas.transform, "OpponentShield", ""));
            Prefabs.Wire(tutorial, "OpponentWorkingShiled", Bootstrap.Child(canvas, "OpponentWorkingShield"));
            Prefabs.Wire(tutorial, "OpponentBrokenShiled", Bootstrap.Child(canvas, "OpponentBrokenShield"));
            // Only the broken shield starts hidden, so the opponent shows the working shield at
            // first.
            tutorial.OpponentBrokenShiled.SetActive(false);

            var hand = Bootstrap.Child(canvas, "PlayerHand");
            hand.AddComponent<UIPlayerHand>();
            Prefabs.Wire(tutorial, "handTransform", hand.transform);
            var opponent = Bootstrap.Child(canvas, "OpponentHand");
            opponent.AddComponent<UIOpponentHand>();
            Prefabs.Wire(tutorial, "opponentTransform", opponent.transform);
            var table = Bootstrap.Child(canvas, "Table");
            // The table lays out its cards in a horizontal row and carries a 2D collider tagged
            // DropZone.
            table.AddComponent<HorizontalLayoutGroup>();
            table.AddComponent<Collider2D>().tag = "DropZone";
            Prefabs.Wire(tutorial, "tableHandTransform", table.transform);
            Prefabs.Wire(tutorial, "deckTransform", Bootstrap.Child(canvas, "Deck").transform);
            Prefabs.Wire(tutorial, "cardPrefab", Card());
            Prefabs.Wire(tutorial, "cardOpponentPrefab", CardBack());

            // Makes four effect objects by name: vfxExplosionPlayer, vfxHealPlayer,
            // vfxExplosionOpponent and vfxHealOpponent.
            foreach (var side in new[] { "Player", "Opponent" })
            {
                Bootstrap.Child(canvas, "vfxExplosion" + side).AddComponent<ExplosionEffectManager>();
                Bootstrap.Child(canvas, "vfxHeal" + side).AddComponent<HealEffectManager>();
            }
            Bootstrap.Child(canvas, "vfxExplosionCard").AddComponent<ExplosionCardManager>();

            // The drag manager is a root of its own, outside the canvas.
            var drag = Bootstrap.Root("TutorialDragManager", roots).AddComponent<TutorialDragManager>();
            Prefabs.Wire(drag, "currentlyDragging", null); // no card is dragged at the start
            Bootstrap.Root("PlayGameSound", roots).AddComponent<PlayGameSound>();

            // The roots are switched on only after all components are added and all references are
            // wired.
            foreach (var root in roots) root.SetActive(true);
        }

        /// <summary>A card of the lesson's hand and table: its texts, its canvases and the play effect found by name.</summary>
        static GameObject Card()
        {
            // Built on the first call and returned unchanged on later ones, across loads of the
            // scene too.
            if (card != null) return card;
            card = Prefabs.Template("UICardTutorial");
            card.AddComponent<RectTransform>();
            card.AddComponent<CanvasGroup>();
            card.AddComponent<Canvas>();
            var ui = card.AddComponent<UICardTutorial>();
            Prefabs.Wire(ui, "title", Prefabs.Text(card.transform, "Title", ""));
            Prefabs.Wire(ui, "coast", Prefabs.Text(card.transform, "Coast", ""));
            // TableZoom is a hidden child with its own CanvasGroup and Canvas, and that Canvas is
            // wired as cardTableZoomCanvas.
            var zoom = Bootstrap.Child(card, "TableZoom");
            zoom.AddComponent<CanvasGroup>();
            Prefabs.Wire(ui, "cardTableZoomCanvas", zoom.AddComponent<Canvas>());
            zoom.SetActive(false);
            Bootstrap.Child(card, "vfxPlayCard").AddComponent<PlayCardManager>();
            return card;
        }

        /// <summary>A card back of the opponent's hand.</summary>
        static GameObject CardBack()
        {
            // Cached in this class's own field, not shared with GameScene.CardBack, and built on
            // the first call only.
            if (cardBack != null) return cardBack;
            cardBack = Prefabs.Template("CardBack");
            cardBack.AddComponent<RectTransform>();
            return cardBack;
        }
    }
}
