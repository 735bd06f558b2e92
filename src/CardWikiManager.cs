/*
 * Shows a scrollable gallery of the deck's cards for one colour type, and three type buttons
 * switch between them. Each switch clears the list, rebuilds one item per matching card sorted by
 * rising coast, and scrolls back to the top. It then updates the button sprites and the localized
 * header. Start opens on Red. ShowBigCard adds a zoomed card under the UI manager's panel.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CardWikiManager : MonoBehaviour
{
    [Header("Prefab Card")]
    public GameObject cardPrefab;

    [Header("Content at ScrollView")]
    public Transform scrollViewContent;

    [Header("ScrollRect (to reset scroll position)")]
    public ScrollRect scrollRect;

    [Header("Buttons for change type of cards")]
    public Image redButtonImage;
    public Image blueButtonImage;
    public Image greenButtonImage;

    [Header("Sprite for buttons of type")]
    public Sprite redButtonColored;
    public Sprite redButtonGray;
    public Sprite blueButtonColored;
    public Sprite blueButtonGray;
    public Sprite greenButtonColored;
    public Sprite greenButtonGray;
    
    [Header("Text of type cards")]
    public TextMeshProUGUI headerTitleText;
    
    [Header("Big Card Prefab (for zoom)")]
    public GameObject prefabBigCard;
    
    private void Start()
    {
        ShowCardsOfType(CardType.Red);
    }
    
    private void ShowCardsOfType(CardType cardType)
    {
        // Destroy is deferred until the end of the frame, so iterating the live child list while
        // removing items is fine here.
        foreach (Transform child in scrollViewContent)
        {
            Destroy(child.gameObject);
        }

        // OrderBy is stable, so cards with equal coast keep their deck order: coasts 3, 1, 1 list
        // both 1s first, in their original order.
        var sortedCards = DeckService.Deck.cards
            .Where(c => c.card.type == cardType)
            .OrderBy(c => c.card.coast)
            .ToList();

        foreach (var cardSprite in sortedCards)
        {
            var cardItem = Instantiate(cardPrefab, scrollViewContent).GetComponent<UICardWiki>();
            
            cardItem.SetCard(cardSprite.card);

            // A null sprite keeps whatever image the prefab or SetCard left in place.
            if (cardSprite.sprite != null)
            {
                cardItem.cardImage.sprite = cardSprite.sprite;
            }
        }

        if (scrollRect != null)
        {
            // 1 is the top of a vertical ScrollRect, so every switch starts at the lowest-coast
            // card.
            scrollRect.verticalNormalizedPosition = 1f;
        }

        UpdateButtonSprites(cardType);
        UpdateHeaderTitle(cardType);
    }
    
    private void UpdateButtonSprites(CardType activeType)
    {
        // Exactly one of the three buttons gets its coloured sprite; the other two turn gray.
        redButtonImage.sprite = (activeType == CardType.Red) ? redButtonColored : redButtonGray;
        blueButtonImage.sprite = (activeType == CardType.Blue) ? blueButtonColored : blueButtonGray;
        greenButtonImage.sprite = (activeType == CardType.Green) ? greenButtonColored : greenButtonGray;
    }
    
    private void UpdateHeaderTitle(CardType activeType)
    {
        // A missing text or localization component skips the title with no error. A type outside
        // the three cases leaves the current key.
        if (headerTitleText == null) 
            return;

        var localizedComp = headerTitleText.GetComponent<CustomLocalizedText>();
        if (localizedComp == null) 
            return;

        switch (activeType)
        {
            case CardType.Red:
                localizedComp.SetLocalizationKey("card-type-red-mana");
                break;
            case CardType.Blue:
                localizedComp.SetLocalizationKey("card-type-blue-mana");
                break;
            case CardType.Green:
                localizedComp.SetLocalizationKey("card-type-green-mana");
                break;
        }
    }
    
    public void OnRedButtonClicked() => ShowCardsOfType(CardType.Red);
    public void OnBlueButtonClicked() => ShowCardsOfType(CardType.Blue);
    public void OnGreenButtonClicked() => ShowCardsOfType(CardType.Green);

    public void ShowBigCard(Card card, Sprite sprite)
    {
        if (prefabBigCard == null) return;

        // Passing false for worldPositionStays keeps the prefab's local layout under the panel. If
        // UIBigCard is missing, the object still appears, but without card data.
        var bigCardObj = Instantiate(prefabBigCard, UIManager.Instance.PanelUITransform, false);
        var bigCardComp = bigCardObj.GetComponent<UIBigCard>();
        if (bigCardComp != null)
        {
            bigCardComp.SetCard(card, sprite);
        }
    }
}
