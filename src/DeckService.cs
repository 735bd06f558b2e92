/*
 * Holds the game's deck in a static property, while the MonoBehaviour only keeps one instance
 * alive across scenes. SetDeck ignores null and keeps the previous deck, and IsReady requires at
 * least one card.
 */
using UnityEngine;

public class DeckService : MonoBehaviour
{
    private static DeckService _instance;
    public static DeckService Instance => _instance;

    public static DeckAsset Deck { get; private set; } // Теперь храним DeckAsset, а не Card[]
	
    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
    }
			
    public static void SetDeck(DeckAsset deckAsset)
    {
        if (deckAsset == null) return;

        Deck = deckAsset;
        Debug.Log("[DeckService] DeckAsset успешно установлен.");
    }

    public static bool IsReady()
    {
        return Deck != null && Deck.cards != null && Deck.cards.Count > 0;
    }
}
