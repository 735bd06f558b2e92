// The lobby's tutorial menu and its panels, made by Addressables factories as DialogManager instantiates them: "Tutorial"
// (TutorialTable: the lesson, how to play, the card wiki), "HowToPlay", "Wiki" (CardWikiManager with its card item and
// big card templates), and the lobby's UIManager whose panel holds the zoomed card.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Host
{
    public static class LobbyTutorial
    {
        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Addressables.RegisterFactory("Tutorial", TutorialPanel);
            Addressables.RegisterFactory("HowToPlay", HowToPlayPanel);
            Addressables.RegisterFactory("Wiki", WikiPanel);
            var ui = Bootstrap.Child(canvas, "UIManager").AddComponent<UIManager>();
            var panels = roots.Find(root => root.name == "PanelUI") ?? Bootstrap.Child(canvas, "Panels"); // the lobby's panel root
            Prefabs.Wire(ui, "PanelUITransform", panels.transform);
        }

        static GameObject Panel(string name)
        {
            var panel = new GameObject(name);
            panel.AddComponent<RectTransform>();
            panel.AddComponent<Canvas>();
            return panel;
        }

        static void Button(GameObject parent, string name, UnityEngine.Events.UnityAction onClick)
        {
            var button = Bootstrap.Child(parent, name);
            Prefabs.Text(button.transform, "Label", name);
            button.AddComponent<Button>().onClick.AddListener(onClick);
        }

        /// <summary>The tutorial menu: the lesson, how to play, the card wiki.</summary>
        static object TutorialPanel()
        {
            var panel = Panel("Tutorial");
            var table = panel.AddComponent<TutorialTable>();
            Button(panel, "Tutorial", table.StartTutorial);
            Button(panel, "HowToPlay", table.StartHowToPlay);
            Button(panel, "Wiki", table.StartWiki);
            return panel;
        }

        static object HowToPlayPanel()
        {
            var panel = Panel("HowToPlay");
            Prefabs.Text(panel.transform, "Title", "How to play");
            return panel;
        }

        /// <summary>The wiki: one colour's cards in a scroll view, the colour buttons and heading, the item and big card templates.</summary>
        static object WikiPanel()
        {
            var panel = Panel("Wiki");
            var wiki = panel.AddComponent<CardWikiManager>();
            var scroll = Bootstrap.Child(panel, "ScrollView");
            Prefabs.Wire(wiki, "scrollRect", scroll.AddComponent<ScrollRect>());
            Prefabs.Wire(wiki, "scrollViewContent", Bootstrap.Child(scroll, "Content").transform);
            Prefabs.Wire(wiki, "headerTitleText", Localized(panel.transform, "Header", ""));
            foreach (var colour in new[] { "Red", "Green", "Blue" })
            {
                var button = Bootstrap.Child(panel, colour);
                Prefabs.Text(button.transform, "Label", colour);
                Prefabs.Wire(wiki, colour.ToLower() + "ButtonImage", button.AddComponent<Image>());
                button.AddComponent<Button>().onClick.AddListener(colour == "Red" ? wiki.OnRedButtonClicked
                    : colour == "Green" ? wiki.OnGreenButtonClicked : wiki.OnBlueButtonClicked);
            }

            // The templates sit in the panel under an inactive holder, so a copy keeps its reference to this panel's manager.
            var templates = Bootstrap.Child(panel, "Templates");
            templates.SetActive(false);
            var item = Bootstrap.Child(templates, "CardItem");
            item.AddComponent<RectTransform>();
            var card = item.AddComponent<UICardWiki>();
            Prefabs.Wire(card, "titleText", Localized(item.transform, "Title", ""));
            Prefabs.Wire(card, "costText", Prefabs.Text(item.transform, "Cost", ""));
            Prefabs.Wire(card, "descText", Localized(item.transform, "Description", ""));
            Prefabs.Wire(card, "cardWikiManager", wiki);
            Prefabs.Wire(card, "cardImage", Bootstrap.Child(item, "Image").AddComponent<Image>());
            Prefabs.Wire(wiki, "cardPrefab", item);

            var big = Bootstrap.Child(templates, "BigCard");
            big.AddComponent<RectTransform>();
            var bigCard = big.AddComponent<UIBigCard>();
            Prefabs.Wire(bigCard, "titleText", Localized(big.transform, "Title", ""));
            Prefabs.Wire(bigCard, "costText", Prefabs.Text(big.transform, "Cost", ""));
            Prefabs.Wire(bigCard, "descText", Localized(big.transform, "Description", ""));
            Prefabs.Wire(bigCard, "cardImage", Bootstrap.Child(big, "Image").AddComponent<Image>());
            Prefabs.Wire(wiki, "prefabBigCard", big);
            return panel;
        }

        /// <summary>A text shown through its localization key.</summary>
        static TextMeshProUGUI Localized(Transform parent, string name, string key)
        {
            var text = Prefabs.Text(parent, name, "");
            var localized = text.gameObject.AddComponent<CustomLocalizedText>();
            if (key != "") localized.SetLocalizationKey(key);
            return text;
        }
    }
}
