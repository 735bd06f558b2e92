using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

// One card of the client deck: the card data, its sprite (set from the atlas at load) and its spawn sound.
[Serializable]
public class DeckCardSprite
{
    public Card card;
    public Sprite sprite;
    public AssetReference spawnSoundRef;
}
