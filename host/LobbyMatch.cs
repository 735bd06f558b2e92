// The lobby's match UI: the create-game button of the selected mode (CreateMatchLogic: normal, disabled and searching
// views), the mode switch (ModeSwitchAnimation: one button per mode, the mode's title) and DialogManager's "ChangeMode"
// panel where the mode is picked (PrefabChangeModeHandler); the table of open matches (MatchTableManager).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Host
{
    public static class LobbyMatch
    {
        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Addressables.RegisterFactory("ChangeMode", ChangeModePanel);
            var create = Bootstrap.Child(canvas, "CreateMatch");
            create.SetActive(false);
            var logic = create.AddComponent<CreateMatchLogic>();
            Prefabs.Wire(logic, "createGameButton", create.AddComponent<Button>());
            Prefabs.Wire(logic, "normalMode", View(create, "NormalMode", "Play", true));
            Prefabs.Wire(logic, "disabledMode", View(create, "DisabledMode", "Log in to play", false));
            Prefabs.Wire(logic, "searchingObject", View(create, "Searching", "Searching for an opponent...", false));
            Prefabs.Wire(logic, "searchingNotificationObject", View(create, "SearchingNotification", "Press again to cancel", false));

            var modes = create.AddComponent<ModeSwitchAnimation>();
            foreach (var (field, text) in new[] { ("cryptoButton", "Crypto match"), ("freeButton", "Free match"), ("agentButton", "Match against the bot") })
                Prefabs.Wire(modes, field, View(create, field, text, false));
            var title = Prefabs.Text(create.transform, "ModeTitle", "");
            title.gameObject.AddComponent<CustomLocalizedText>();
            Prefabs.Wire(modes, "modeText", title);
            create.SetActive(true);

            // The list of open matches; its Start enables the create button again for a player who has a wallet.
            var table = Bootstrap.Child(canvas, "MatchTable").AddComponent<MatchTableManager>();
            Prefabs.Wire(table, "matchesContainer", Bootstrap.Child(table.gameObject, "Matches").transform);
            Prefabs.Wire(table, "matchFreeRowPrefab", LobbyMatches.FreeRow());
            Prefabs.Wire(table, "matchRowPrefab", LobbyMatches.Row());
        }

        static GameObject View(GameObject parent, string name, string text, bool active)
        {
            var go = Bootstrap.Child(parent, name);
            Prefabs.Text(go.transform, "Label", text);
            go.SetActive(active);
            return go;
        }

        /// <summary>The mode picker: a block per mode (its buttons call SelectAgent/SelectFree/SelectCrypto).</summary>
        static GameObject ChangeModePanel()
        {
            var go = new GameObject("ChangeMode");
            go.SetActive(false);
            var handler = go.AddComponent<PrefabChangeModeHandler>();
            handler.changeModeBlocks = new[] { View(go, "Agent", "Bot", true), View(go, "Free", "Free", true), View(go, "Crypto", "Crypto", true) };
            go.SetActive(true);
            return go;
        }
    }
}
