using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "CastleSkinDatabase", menuName = "Castle/Castle Skin Database")]
public class CastleSkinDatabase : ScriptableObject
{
    [System.Serializable]
    public class CastleSkinData
    {
        // -1 the default castle, 0 and up the skins; the battle screens also ask for -2 (offline) and -3 (the agent)
        public int id;

        public string castleName;

        public AssetReferenceGameObject castlePrefabRef;
    }

    public List<CastleSkinData> castles = new List<CastleSkinData>();

    public CastleSkinData GetCastleById(int id)
    {
        return castles.Find(castle => castle.id == id);
    }
}
