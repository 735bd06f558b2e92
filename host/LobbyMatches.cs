// The lobby's match list: MatchTableManager's row templates (MatchFreeRow for an open free match, MatchRow for the others:
// id, creator, bet and the spectate, join, cancel, in-match and finished buttons), the detail panel a row opens under the
// lobby's panel root for an open match (DetailsPlayerMatch: the creator's castle through its SpectatorCastleBattleManager,
// and wins/draws/losses; the running match's panel is SpectatorScene's), and Bootstrap's OnlineUpdater (the online count,
// kept from the start on).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static class LobbyMatches
    {
        static GameObject freeRow, row, playerDetails;

        /// <summary>Bootstrap's online count: its icon and counter show once the server sends a count.</summary>
        public static void Online(List<GameObject> roots)
        {
            var online = Bootstrap.Root("OnlineUpdater", roots);
            var icon = Bootstrap.Child(online, "Icon");
            icon.SetActive(false);
            var counter = Prefabs.Text(online.transform, "Counter", "");
            counter.gameObject.SetActive(false);
            var updater = online.AddComponent<OnlineUpdater>();
            Prefabs.Wire(updater, "icon", icon);
            Prefabs.Wire(updater, "counter", counter);
        }

        public static GameObject FreeRow()
        {
            if (freeRow != null) return freeRow;
            freeRow = Prefabs.Template("MatchFreeRow");
            var free = freeRow.AddComponent<MatchFreeRow>();
            Wire(free, ("matchIDText", Prefabs.Text(freeRow.transform, "MatchId", "")), ("player1", Prefabs.Text(freeRow.transform, "Creator", "")),
                ("bet", Prefabs.Text(freeRow.transform, "Bet", "")), ("showMoreFreeButton", Button(freeRow, "Details")),
                ("showOnePlayerPrefab", PlayerDetails()));
            return freeRow;
        }

        public static GameObject Row()
        {
            if (row != null) return row;
            row = Prefabs.Template("MatchRow");
            var match = row.AddComponent<MatchRow>();
            Wire(match, ("matchIDText", Prefabs.Text(row.transform, "MatchId", "")), ("player1", Prefabs.Text(row.transform, "Creator", "")),
                ("bet", Prefabs.Text(row.transform, "Bet", "")), ("joinSpectatorButton", Button(row, "Watch")),
                ("joinButton", Button(row, "Join")), ("cancelButton", Button(row, "Cancel")), ("inMatchButton", Button(row, "In match")),
                ("finishedButton", Button(row, "Finished")), ("showOnePlayerPrefab", PlayerDetails()), ("showPlayersPrefab", SpectatorScene.MatchDetails()));
            return row;
        }

        /// <summary>One player's details: the creator of an open match.</summary>
        static GameObject PlayerDetails()
        {
            if (playerDetails != null) return playerDetails;
            playerDetails = Details("DetailsPlayerMatch", out var castles);
            var details = playerDetails.AddComponent<DetailsPlayerMatch>();
            Wire(details, ("castlesPanel", castles), ("loadingPanel", Loading(playerDetails)),
                ("playerWalletText", Prefabs.Text(castles.transform, "Player", "")), ("opponentWalletText", Prefabs.Text(castles.transform, "Opponent", "")),
                ("joinMatchButton", Button(playerDetails, "Join")), ("playerWinText", Prefabs.Text(castles.transform, "Wins", "")),
                ("playerDrawText", Prefabs.Text(castles.transform, "Draws", "")), ("playerLostText", Prefabs.Text(castles.transform, "Losses", "")));
            Button(playerDetails, "Close"); // DetailsPlayerMatch.ClosePrefab
            return playerDetails;
        }

        /// <summary>A detail panel template with its castles panel and the SpectatorCastleBattleManager showing both castles.</summary>
        static GameObject Details(string name, out GameObject castles)
        {
            var panel = Prefabs.Template(name);
            panel.AddComponent<RectTransform>();
            castles = Bootstrap.Child(panel, "Castles");
            var display = panel.AddComponent<SpectatorCastleBattleManager>();
            Wire(display, ("castleSkinDatabase", LobbyCastles.Database()), ("playerSpawnPoint", Bootstrap.Child(castles, "PlayerCastle").transform),
                ("opponentSpawnPoint", Bootstrap.Child(castles, "OpponentCastle").transform));
            return panel;
        }

        static GameObject Loading(GameObject panel)
        {
            var loading = Bootstrap.Child(panel, "Loading");
            Prefabs.Text(loading.transform, "Label", "Loading...");
            return loading;
        }

        static Button Button(GameObject parent, string label)
        {
            var go = Bootstrap.Child(parent, label.Replace(" ", "") + "Button");
            Prefabs.Text(go.transform, "Label", label);
            return go.AddComponent<Button>();
        }

        static void Wire(Component target, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields) Prefabs.Wire(target, field, value);
        }
    }
}
