/*
 * Displays one card entry (art, localized title and description, and cost), highlights it on hover
 * and opens a large view on click. All data comes from DeckService.Deck, looked up by card id, so
 * SetCard does nothing until DeckService reports that it is ready. The component stays registered
 * with LocalizationManager while it exists. UpdateText, which comes from ILocalizable, rebuilds
 * the texts from the stored card's id.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class SmallCard : MonoBehaviour, ILocalizable, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] public Card card;
    
    [SerializeField] private TextMeshProUGUI title;
    [SerializeField] private TextMeshProUGUI coast;
    [SerializeField] private TextMeshProUGUI description;
    [SerializeField] private Image image;
    [SerializeField] private GameObject glow;
    
    [SerializeField] private CardWikiManager cardWikiManager;

    private void Awake()
    {
        LocalizationManager.Instance.RegisterLocalizedComponent(this);
    }
    
    private void OnDestroy()
    {
        LocalizationManager.Instance.UnregisterLocalizedComponent(this);
    }
    
    public void UpdateText() 
    {
        if (card != null)
        {
            SetCard(card.id);
        }
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (glow != null)
        {
            glow.SetActive(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (glow != null)
        {
            glow.SetActive(false);
        }
    }
    
    public void OnCardCLick()
    {
        // A click needs a wiki manager, a card and a sprite; if any of these is missing, the click
        // is ignored.
        if (cardWikiManager == null || card == null || image.sprite == null)
        {
            return;
        }

        cardWikiManager.ShowBigCard(card, image.sprite);
    }
    
    public void SetCard(string cardId)
    {
        if (!DeckService.IsReady())
        {
            return;
        }
        // card is overwritten before the checks below run, so an unknown id sets it to null while
        // the previous texts and sprite stay on screen.
        card = GetCardById(cardId);
        
        if (card == null)
        {
            return;
        }

        // This second lookup fetches the deck entry itself, which holds the sprite and the cost.
        var deckCard = DeckService.Deck.cards.FirstOrDefault(c => c.card.id == card.id);
        if (deckCard == null)
        {
            return;
        }

        image.sprite = deckCard.sprite;
        
        // Localization keys are built from the id. For example, id "x" reads "card.title.x" and
        // "card.description.x".
        title.text = LocalizationManager.Instance.GetLocalizedValue("card.title." + card.id);
        description.text = LocalizationManager.Instance.GetLocalizedValue("card.description." + card.id);
        coast.text = deckCard.card.coast.ToString();
    }

    private Card GetCardById(string cardId)
    {
        if (!DeckService.IsReady())
        {
            return null;
        }
        var dsCard = DeckService.Deck.cards
            .FirstOrDefault(c => c.card != null && c.card.id == cardId);

        return dsCard?.card;
    }
}
