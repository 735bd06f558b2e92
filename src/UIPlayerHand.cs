/*
 * Fans the player's cards in the same arc as the opponent hand, but also gives the first cards
 * growing heights. Runs on start and on inspector edits.
 */
using UnityEngine;

public class UIPlayerHand : MonoBehaviour
{
    [SerializeField] private float cardSpacing = 120f;
    [SerializeField] private float cardAngle = 2f;
    [SerializeField] private float cardOffsetY = 2.6f;

    private void Start()
    {
        ArrangeCardsInHand();
    }

    private void OnValidate()
    {
        ArrangeCardsInHand();
    }

    public void ArrangeCardsInHand()
    {
        var cardCount = transform.childCount;

        if (cardCount == 0)
        {
            return;
        }

        var halfIndex = (cardCount - 1) / 2f;

        for (var i = 0; i < cardCount; i++)
        {
            var card = transform.GetChild(i).GetComponent<RectTransform>();
            if (card == null) continue;
            // Heights follow the child index, not the hand size: indices 0, 1 and 2 get 250, 270
            // and 290, and every later card gets 300, set on the vertical axis relative to the
            // current anchors.
            switch (i)
            {
                case 0:
                    card.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 250);
                    break;
                case 1:
                    card.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 270);
                    break;
                case 2:
                    card.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 290);
                    break;
                default:
                    card.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 300);
                    break;
            }

            // With 3 cards halfIndex is 1, so x is -120, 0 and 120, and the side cards sit 2.6
            // units lower and rotate 2 degrees in opposite directions.
            var offsetX = (i - halfIndex) * cardSpacing;
            var offsetY = Mathf.Abs(i - halfIndex) * -cardOffsetY;

            card.anchoredPosition = new Vector2(offsetX, offsetY);
            card.localRotation = Quaternion.Euler(0, 0, (i - halfIndex) * -cardAngle);
        }
    }
}
