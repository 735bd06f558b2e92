/*
 * Serializable wrapper for a Card, plus an asset holding a list of them with no sprite or sound
 * data.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DeckCardServer
{
    public Card card;

    public DeckCardServer(Card card)
    {
        this.card = card;
    }
}

[CreateAssetMenu(fileName = "NewServerDeck", menuName = "Card Game/Deck Server Asset")]
public class DeckServerAsset : ScriptableObject
{
    public List<DeckCardServer> cards;
}
