// The host's Switch scene: where a client ends when its account is opened on another client (MatchLoader's
// ForceSwitchAddressable, on the server's RpcSwitchClient). It holds the message the user reads, nothing more.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Switch
    {
        public static void Make(Scene scene)
        {
            var roots = new List<GameObject>();
            var canvas = Bootstrap.Root("Canvas", roots);
            canvas.AddComponent<Canvas>();
            Prefabs.Text(canvas.transform, "Message", "Your account was opened on another device. Restart the game to play here.");
            foreach (var root in roots) root.SetActive(true);
        }
    }
}
