/*
 * Controls one card tile in the card wiki. SetCard stores the card and fills its localized title,
 * description and cost, and pointer enter and exit toggle a glow object. A click passes the stored
 * card and the image's current sprite to CardWikiManager.ShowBigCard.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UICardWiki : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("UI Cards Element")]
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI descText;
    [SerializeField] private GameObject glowEffect;
    /// <summary>
    /// SetCard does not fill this image, and whatever sprite it holds at click time is what the big
    /// card shows.
    /// </summary>
    public Image cardImage;
    private Card currentCard;
    [SerializeField] private CardWikiManager cardWikiManager;
    public void SetCard(Card card)
    {
        currentCard = card;
        // The glow is cleared on each SetCard, so a refilled tile does not keep an earlier
        // highlight.
        if (glowEffect != null) glowEffect.SetActive(false);
        CustomLocalizedText titleLocalized = titleText.GetComponent<CustomLocalizedText>();
        CustomLocalizedText descLocalized = descText.GetComponent<CustomLocalizedText>();

        if (titleText != null && titleLocalized != null)
        {
            // The keys are card.title.<id> and card.description.<id>, the same ones UIBigCard
            // builds for the enlarged view.
            titleLocalized.SetLocalizationKey("card.title." + card.id);
        }
        if (costText != null)
        {
            costText.text = card.coast.ToString();
        }

        if (descText != null && descLocalized != null)
        {
            descLocalized.SetLocalizationKey("card.description." + card.id);
        }


    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (glowEffect != null) glowEffect.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (glowEffect != null) glowEffect.SetActive(false);
    }
    public void OnCardCLick()
    {
        // Nothing happens until SetCard has stored a card and both the manager and the image are
        // assigned.
        if (cardWikiManager != null && currentCard != null && cardImage != null)
        {
            cardWikiManager.ShowBigCard(currentCard, cardImage.sprite);
        }
    }
}
