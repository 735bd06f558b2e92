// The castle skins: the CastleSkinDatabase (Assets/Addressables/CastleSkinDatabase.json, a blank object per castle prefab
// "Castles/<name>") and DialogManager's "ChangeCastle" panel where the player picks a skin (CastleSelectionController: a
// button per skin, the NFT castle's button shown only to its holder, and close), and the scene's CastleNftManager that holds
// whether the wallet has the castle NFT. The choice shows in the profile's castle preview (CastleDisplayManager) and, through
// the player's castle, in a match.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace Host
{
    public static class LobbyCastles
    {
        const int NftCastle = 2; // the skin that the castle NFT unlocks

        public static void Make(GameObject canvas, List<GameObject> roots)
        {
            Bootstrap.Root("CastleNftManager", roots).AddComponent<CastleNftManager>(); // the profile checks, the selection reads
            Addressables.RegisterFactory("ChangeCastle", ChangeCastlePanel);
        }

        public static CastleSkinDatabase Database()
        {
            var skins = JsonUtility.FromJson<CastleSkinDatabase>(File.ReadAllText(Path.Combine(Application.dataPath, "Addressables", "CastleSkinDatabase.json")));
            foreach (var skin in skins.castles)
                Addressables.RegisterFactory("Castles/" + skin.castleName, () => new GameObject("Castle " + skin.castleName));
            return skins;
        }

        static object ChangeCastlePanel()
        {
            var panel = new GameObject("ChangeCastle");
            panel.SetActive(false);
            panel.AddComponent<RectTransform>();
            var selection = panel.AddComponent<CastleSelectionController>();
            foreach (var skin in Database().castles)
            {
                if (skin.id < 0) continue; // the default, offline and agent castles are no choice
                var button = Bootstrap.Child(panel, "Castle" + skin.castleName);
                Prefabs.Text(button.transform, "Label", skin.castleName);
                int id = skin.id;
                button.AddComponent<Button>().onClick.AddListener(() => selection.SelectCastle(id));
                if (id == NftCastle) Prefabs.Wire(selection, "nftCastleObject", button);
            }
            var close = Bootstrap.Child(panel, "Close");
            Prefabs.Text(close.transform, "Label", "Close");
            close.AddComponent<Button>().onClick.AddListener(selection.ClosePrefab);
            panel.SetActive(true);
            return panel;
        }
    }
}
