// The host's Bootstrap scene (the first scene, loaded again when the client loses its connection) and the game server's
// start in player mode: the network manager with its transport and player prefab (its intro video, image and progress
// bar are the engine's blank placeholders), the dialogs with their "Preview" parent, and the singletons that live on
// from here (DontDestroyOnLoad).
using System.Collections.Generic;
using Mirror;
using Thirdweb.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Bootstrap
    {
        public static void Make(Scene scene)
        {
            var roots = new List<GameObject>();

            var canvas = Root("Canvas", roots);
            canvas.AddComponent<Canvas>();
            Child(canvas, "Preview");

            var network = Root("NetworkManager", roots);
            network.AddComponent<TelepathyTransport>();
            network.AddComponent<MyNetworkManager>().playerPrefab = Prefabs.Player();

            var dialogs = Root("DialogManager", roots).AddComponent<DialogManager>();
            Prefabs.Wire(dialogs, "prefabVersionMissMatch", Prefabs.VersionMissMatch());
            Prefabs.Wire(dialogs, "prefabMaintenanceWork", Prefabs.MaintenanceWork());
            Prefabs.Wire(dialogs, "prefabNoInternet", Prefabs.NoInternet());

            Root("MatchLoader", roots).AddComponent<MatchLoader>();
            Root("DeckAudioService", roots).AddComponent<DeckAudioService>();
            Root("GlobalSceneFader", roots).AddComponent<GlobalSceneFader>();
            Root("ThirdwebManager", roots).AddComponent<ThirdwebManager>();
            Root("LocalizationManager", roots).AddComponent<LocalizationManager>();
            Root("SoundManager", roots).AddComponent<SoundManager>();
            LobbySettings.Start(roots);
            LobbyMatches.Online(roots);

            foreach (var root in roots) root.SetActive(true);
        }

        /// <summary>Player mode: the game server in this process, started on the profile's port as a batch-mode
        /// server starts, with its MatchMaker.</summary>
        public static void StartServer()
        {
            var manager = NetworkManager.singleton;
            manager.GetComponent<TelepathyTransport>().port = EnvironmentManager.Current.networkPort;
            manager.StartServer();
            SpawnMatchMaker();
        }

        /// <summary>Batch mode: MyNetworkManager starts the server; the MatchMaker is spawned once it runs.</summary>
        public static void SpawnMatchMakerWhenServerStarts()
        {
            if (!NetworkServer.active) { PlayerLoop.Post(SpawnMatchMakerWhenServerStarts); return; }
            SpawnMatchMaker();
        }

        /// <summary>The server's MatchMaker, spawned after the server started (its Awake keeps it only then).</summary>
        static void SpawnMatchMaker()
        {
            if (!NetworkServer.active || MatchMaker.Instance != null) return;
            var go = new GameObject("MatchMaker");
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            var matchMaker = go.AddComponent<MatchMaker>();
            Prefabs.Wire(matchMaker, "matchManagerPrefab", MatchPrefabs.MatchManager());
            AgentPrefabs.Wire(matchMaker);
            NetworkServer.Spawn(go);
        }

        /// <summary>A scene root, inactive until the whole scene is built (then Awake runs as on a scene load).</summary>
        internal static GameObject Root(string name, List<GameObject> roots)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            roots.Add(go);
            return go;
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
