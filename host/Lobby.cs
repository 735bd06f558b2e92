// The host's Lobby scene, loaded by MatchLoader once the client's player is spawned (and again on the way back from a
// match, the spectator view or the tutorial).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Lobby
    {
        public static void Make(Scene scene)
        {
            var roots = new List<GameObject>();
            var canvas = Bootstrap.Root("Canvas", roots);
            canvas.AddComponent<Canvas>();
            LobbyMatch.Make(canvas, roots);
            LobbySettings.Make(canvas, roots);
            LobbyAccount.Make(canvas, roots);
            LobbyTutorial.Make(canvas, roots);
            LobbyWallet.Make(canvas, roots);
            LobbyProfile.Make(canvas, roots);
            LobbyMenus.Make(canvas, roots);
            LobbyCastles.Make(canvas, roots);
            foreach (var root in roots) root.SetActive(true);
        }
    }
}
