/*
 * Lays the child RectTransforms out as a fanned arc centred on this object, both on start and
 * whenever inspector values change.
 */
using UnityEngine;

public class UIOpponentHand : MonoBehaviour
{
    public float cardSpacing = 114.2f;
    public float cardAngle = 3.91f;
    public float cardOffsetY = 7.49f;

    private void Start()
    {
        ArrangeCardsInOpponentHand();
    }

    private void OnValidate()
    {
        ArrangeCardsInOpponentHand();
    }

    public void ArrangeCardsInOpponentHand()
    {
        var cardCount = transform.childCount;
        // halfIndex is the centre slot; with 5 cards it is 2, so x runs from -228.4 to 228.4, and
        // the outer cards drop 14.98 units and tilt by 7.82 degrees.
        var halfIndex = (cardCount - 1) / 2f;

        for (var i = 0; i < cardCount; i++)
        {
            var card = transform.GetChild(i).GetComponent<RectTransform>();
            if (card == null) continue;


            var offsetX = (i - halfIndex) * cardSpacing;
            var offsetY = Mathf.Abs(i - halfIndex) * -cardOffsetY;

            card.anchoredPosition = new Vector2(offsetX, offsetY);
            card.localRotation = Quaternion.Euler(0, 0, (i - halfIndex) * -cardAngle);
        }
    }
}
