/*
 * Singleton that tracks which card is being dragged and switches pointer blocking on the other
 * cards. StartDragging claims the slot only when it is empty, and StopDragging frees it only for
 * the card that holds it, so a second card cannot take over a drag. The block helpers look cards
 * up by tag on every call.
 */
using UnityEngine;

// The tutorial's DragManager: one card dragged at a time, the other hand cards blocked meanwhile.
public class TutorialDragManager : MonoBehaviour
{
    public static TutorialDragManager Instance { get; private set; }

    public GameObject currentlyDragging;

    private void Awake()
    {
        // Only the first instance is stored; later ones stay alive but are not reachable through
        // Instance.
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public void CallBlockCard(GameObject currentCard)
    {
        // The card passed in is skipped; every other card found with the InHand tag gets its
        // UICardTutorial call.
        var cardInHand = GameObject.FindGameObjectsWithTag("InHand");

        foreach (var card in cardInHand)
        {
            if (card != currentCard)
            {
                var uiCard = card.GetComponent<UICardTutorial>();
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
                var uiCard = card.GetComponent<UICardTutorial>();
                uiCard.UnBlockCard();
            }
        }
    }

    public void CallUnBlockTableCard()
    {
        var cardOnTable = GameObject.FindGameObjectsWithTag("CardOnTable");

        foreach (var card in cardOnTable)
        {
            var uiCard = card.GetComponent<UICardTutorial>();
            uiCard.UnblockTableCard();
        }
    }

    public void StartDragging(GameObject card)
    {
        // Unity's null test also treats a destroyed card as empty, so a card destroyed mid-drag
        // does not keep the slot.
        if (!currentlyDragging)
        {
            currentlyDragging = card;
        }
    }

    public void StopDragging(GameObject card)
    {
        if (currentlyDragging == card)
        {
            currentlyDragging = null;
        }
    }

    public bool IsDragging()
    {
        return currentlyDragging != null;
    }
}
