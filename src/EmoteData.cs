/*
 * Pairs the colored and the gray sprite of one emote as a serializable value.
 */
using System;
using UnityEngine;

[Serializable]
public struct EmoteData
{
    public Sprite colorSprite;
    public Sprite graySprite;
}
