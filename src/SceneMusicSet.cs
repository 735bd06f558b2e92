/*
 * Asset pairing scene names with lists of addressable audio clip references; the entries list
 * starts empty rather than null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "SceneMusicSet", menuName = "Audio/Scene Music Set")]
public class SceneMusicSet : ScriptableObject
{
    [System.Serializable]
    public class SceneMusicEntry
    {
        public string sceneName;

        public List<AssetReferenceT<AudioClip>> clips;
    }

    public List<SceneMusicEntry> entries = new List<SceneMusicEntry>();
}
