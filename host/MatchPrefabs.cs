// The host's match prefabs: the MatchManager the server's MatchMaker instantiates for each match, with its
// AbilityManager and the server's deck (Assets/Addressables/DeckAsset.json, the file the client's DeckAsset reads).
using System.IO;
using Mirror;
using UnityEngine;

namespace Host
{
    public static class MatchPrefabs
    {
        static GameObject matchManager;

        /// <summary>The template holding the MatchManager with its AbilityManager and the server's deck.</summary>
        public static GameObject MatchManager()
        {
            if (matchManager != null) return matchManager;
            matchManager = Prefabs.Template("MatchManager");
            matchManager.AddComponent<NetworkIdentity>();
            var manager = matchManager.AddComponent<global::MatchManager>();
            Prefabs.Wire(manager, "abilityManager", matchManager.AddComponent<AbilityManager>());
            Prefabs.Wire(manager, "serverDeck", ServerDeck());
            return matchManager;
        }

        /// <summary>The server's deck, read from the same data file as the client's DeckAsset.</summary>
        public static DeckServerAsset ServerDeck()
        {
            var deck = JsonUtility.FromJson<DeckServerAsset>(File.ReadAllText(Path.Combine(Application.dataPath, "Addressables", "DeckAsset.json")));
            deck.name = "DeckServerAsset";
            return deck;
        }
    }
}
