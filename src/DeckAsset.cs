/*
 * Editor-created deck asset. LoadSpritesFromAtlas sets each entry's sprite from the atlas sprite
 * named "<card id>_0" and leaves entries without a match unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

[CreateAssetMenu(fileName = "NewDeckCollection", menuName = "Card Game/Deck Asset")]
public class DeckAsset : ScriptableObject
{
	public List<DeckCardSprite> cards;

	public void LoadSpritesFromAtlas(SpriteAtlas atlas)
	{
		foreach (var entry in cards)
		{
			string spriteName = entry.card.id;
			Sprite sprite = atlas.GetSprite($"{spriteName}_0");

			if (sprite != null)
			{
				entry.sprite = sprite;
			}
		}
	}
}
