/*
 * Fills an enlarged card view from a Card and a sprite. The title and description get localization
 * keys built from the card id, the cost is written as plain text, and CloseBigCard destroys the
 * whole view.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIBigCard : MonoBehaviour
{
    [Header("Big Card UI Elements")]
    [SerializeField] private Image cardImage;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private TextMeshProUGUI descText;
    public void SetCard(Card card, Sprite sprite)
    {
        // Every element is optional: a missing text object or a missing CustomLocalizedText
        // component is skipped.
        CustomLocalizedText titleLocalized = titleText != null ? titleText.GetComponent<CustomLocalizedText>() : null;
        CustomLocalizedText descLocalized = descText != null ? descText.GetComponent<CustomLocalizedText>() : null;

        if (titleText != null && titleLocalized != null)
        {
            // For example, id 7 gives the key card.title.7, and the description key follows the
            // same pattern.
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

        // A null sprite leaves the prefab's image unchanged.
        if (cardImage != null && sprite != null)
        {
            cardImage.sprite = sprite;
        }
    }
    public void CloseBigCard()
    {
        Destroy(gameObject);
    }
}
