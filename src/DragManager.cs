/*
 * Coordinates card interaction in a scene. It tracks the one card being dragged and the one card
 * opened by a click, and it blocks, unblocks or restores the other cards, which it finds by tag.
 * Callers use StartDragging before a drag, StopDragging after it, and OnCardClicked when a card is
 * tapped; starting a drag also closes any opened card. The block and unblock helpers assume that
 * every InHand or CardOnTable object carries a UICard. The click-to-zoom choice is stored in
 * PlayerPrefs.
 */
using UnityEngine;

public class DragManager : MonoBehaviour
{
    public static DragManager Instance { get; private set; }

    public GameObject currentlyDragging;
    public bool useClickToZoom;
    
    public UICard currentlyOpenedCard;

    private void Awake()
    {
        // Only the first instance becomes Instance. A later instance is left alive but does not
        // replace it.
        if (Instance == null)
        {
            Instance = this;
        }
        
        InitializeZoomSetting();
    }
    
    /// <summary>
    /// A missing key reads as 0, so click-to-zoom stays off until the player enables it.
    /// </summary>
    private void InitializeZoomSetting()
    {
        // Load the saved zoom (incrementing) setting on awake
        useClickToZoom = PlayerPrefs.GetInt("UseClickToZoom", 0) == 1;
    }
    
    public void UpdateZoomSetting(bool enableClickToZoom)
    {
        useClickToZoom = enableClickToZoom;
        // Stored as 1 or 0 because PlayerPrefs has no bool type. Save writes it out immediately
        // instead of waiting for the application to quit.
        PlayerPrefs.SetInt("UseClickToZoom", enableClickToZoom ? 1 : 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Blocks every hand card except the one passed in, so only that card stays interactive.
    /// CallUnBlockCard reverses this for the same set of cards.
    /// </summary>
    public void CallBlockCard(GameObject currentCard)
    {
        var cardInHand = GameObject.FindGameObjectsWithTag("InHand");

        foreach (var card in cardInHand)
        {
            if (card != currentCard)
            {
                var uiCard = card.GetComponent<UICard>();
                uiCard.BlockCard();
            }
        }
    }

    public void CallUnBlockCard(GameObject currentCard)
    {
        var cardInHand = GameObject.FindGameObjectsWithTag("InHand");

        foreach (var card in cardInHand)
        {
            if (card != currentCard)
            {
                var uiCard = card.GetComponent<UICard>();
                uiCard.UnBlockCard();
            }
        }
    }

    /// <summary>
    /// Unblocks all table cards with no exception, unlike the hand helpers, which skip one card.
    /// </summary>
    public void CallUnBlockTableCard()
    {
        var cardOnTable = GameObject.FindGameObjectsWithTag("CardOnTable");

        foreach (var card in cardOnTable)
        {
            var uiCard = card.GetComponent<UICard>();
            uiCard.UnblockTableCard();
        }
    }


    public void StartDragging(GameObject card)
    {
        // An opened card is closed first so that it does not stay open while another card is
        // dragged.
        if (currentlyOpenedCard)
        {
            currentlyOpenedCard.CloseCard();
            currentlyOpenedCard = null;
        }

        // Force restore state for all other cards
        foreach (var otherCard in GameObject.FindGameObjectsWithTag("InHand"))
        {
            if (otherCard != card)
            {
                var uiCard = otherCard.GetComponent<UICard>();
                if (uiCard)
                {
                    uiCard.ForceRestoreState();
                }
            }
        }

        // Only the first card claims the drag. A second StartDragging during a drag leaves
        // currentlyDragging unchanged, although the other hand cards are still restored.
        if (!currentlyDragging)
        {
            currentlyDragging = card;
        }
    }

    public void StopDragging(GameObject card)
    {
        // Only the card that owns the drag can clear it, so a StopDragging call from any other
        // card does nothing.
        if (currentlyDragging == card)
        {
            currentlyDragging = null;
        }
    }

    public bool IsDragging()
    {
        return currentlyDragging != null;
    }

    /// <summary>
    /// Handles three cases. If nothing is open, this card opens and its click panel is shown. If
    /// this card is already open, it closes and its panel is hidden. If another card is open, that
    /// card closes and this one opens, and the new card's panel is left as it was.
    /// </summary>
    public void OnCardClicked(UICard uiCard)
    {
        if (currentlyOpenedCard == null)
        {
            uiCard.OpenCard();
            uiCard.clickRegisterPanel.SetActive(true);
            currentlyOpenedCard = uiCard;
        }
        else if (currentlyOpenedCard == uiCard)
        {
            // Close currently open / opened card
            uiCard.CloseCard();
            currentlyOpenedCard = null;
            uiCard.clickRegisterPanel.SetActive(false);
        }
        else
        {
            // Close the previously visible / opened card
            currentlyOpenedCard.CloseCard();
            uiCard.OpenCard();
            currentlyOpenedCard = uiCard;
        }
    }
}
