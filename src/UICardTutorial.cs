/*
 * Drives one card of the tutorial, either in the hand or, when tagged CardOnTable, on the table;
 * cards tagged Fly ignore pointer hover and trigger entry. Hovering a hand card lifts and enlarges
 * it and makes the other hand cards stop catching the pointer through TutorialDragManager.
 * Hovering a table card shows a zoomed copy beside it after a short delay. Dragging is allowed
 * only past tutorial step 6, and only for the card id TutorialManager currently lets the player
 * play or destroy. On release the card is played, destroyed or slid back, and its brightness
 * follows TutorialManager's mana events.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class UICardTutorial : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, ILocalizable, IPointerDownHandler
{
    [SerializeField] public Card card;
    [SerializeField] private Canvas cardHandCanvas, cardTableZoomCanvas;
    [SerializeField] private TextMeshProUGUI title, coast, description;
    [SerializeField] private Image image;
    [SerializeField] private GameObject glow;

    [SerializeField] private TextMeshProUGUI titleZoomTable;
    [SerializeField] private TextMeshProUGUI coastZoomTable;
    [SerializeField] private TextMeshProUGUI descriptionZoomTable;
    [SerializeField] private Image imageZoomTable;

    /// <summary>
    /// Where the card returns after a cancelled drag; it is read on hover and again when a drag
    /// starts.
    /// </summary>
    private Vector2 originalPosition;
    private RectTransform rectTransform;
    private Quaternion originalRotation;
    private Transform originalParent;
    private CanvasGroup canvasGroup;
    private Canvas canvas;
    /// <summary>
    /// Set and cleared by the 2D trigger handlers; OnEndDrag reads them to decide whether to play
    /// the card.
    /// </summary>
    private bool _isOverDropZone;
    private bool _isOverDiscardZone;
    /// <summary>
    /// Running hover coroutines, kept so a new hover or an exit can stop the previous one first.
    /// </summary>
    private Coroutine _trackCardHover;
    private Coroutine _trackCardTableHover;

    [SerializeField] private float delayBeforeShowingBack = 0.1f;
    public float tableScaleFactor = 2f;

    private void Awake()
    {
        LocalizationManager.Instance.RegisterLocalizedComponent(this);

        rectTransform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        canvas = GetComponentInParent<Canvas>();
        // Parent, scale and local position are captured before any tween runs; later code tweens
        // and rearranges back to them.
        originalParent = transform.parent;
        originalScale = transform.localScale;
        originalLocalPosition = transform.localPosition;
    }

    private void OnEnable()
    {
        // Subscribed while enabled and removed in OnDisable, so a disabled card does not react to
        // mana changes.
        TutorialManager.Instance.OnManaUpdated += UpdateAllCardsBrightness;
    }

    private void OnDisable()
    {
        TutorialManager.Instance.OnManaUpdated -= UpdateAllCardsBrightness;
    }

    private void OnDestroy()
    {
        LocalizationManager.Instance.UnregisterLocalizedComponent(this);
        DOTween.Kill(transform);
    }

    private void Start()
    {
        UpdateAllCardsBrightness();
        StartFloatingAnimation();
        // Turns pointer input back on for every other card tagged InHand and resets their scale.
        TutorialDragManager.Instance.CallUnBlockCard(gameObject);
    }

    [SerializeField] private float amplitudeY = 0.1f;
    [SerializeField] private float amplitudeRotation = 1f;
    [SerializeField] private float duration2 = 1f;

    private void StartFloatingAnimation()
    {
        // Only table cards float. They shrink to 85%, then bob up by amplitudeY and turn by
        // amplitudeRotation degrees around Y, both looping back and forth forever; with the
        // defaults the card rises 0.1 units over 1 s and sinks over the next.
        if (!transform.CompareTag("CardOnTable"))
        {
            return;
        }
        transform.DOScale(originalScale * 0.85f, 0.5f).SetEase(Ease.OutBack);
        transform.DOLocalMoveY(originalLocalPosition.y + amplitudeY, duration2)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
        transform.DOLocalRotate(new Vector3(0f, amplitudeRotation, 0f), duration2 / 2)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_isOverDiscardZone || IsFlyCard(gameObject))
        {
            return;
        }

        if (IsTableCard(gameObject))
        {
            if (TutorialDragManager.Instance.IsDragging()) return;

            Vector3 cardWorldPosition = transform.position;

            if (Camera.main != null)
            {
                Vector3 cardScreenPosition = Camera.main.WorldToScreenPoint(cardWorldPosition);
                // The zoom is shifted by 15% of the screen width toward the centre: on a 1920 px
                // screen a card at x 1500 puts it at 1212, and one at x 400 puts it at 688.
                int halfScreenWidth = Screen.width / 2;
                float offsetX = Screen.width * 0.15f;

                Vector3 offsettedScreenPosition = cardScreenPosition.x > halfScreenWidth
                    ? new Vector3(cardScreenPosition.x - offsetX, cardScreenPosition.y, cardScreenPosition.z)
                    : new Vector3(cardScreenPosition.x + offsetX, cardScreenPosition.y, cardScreenPosition.z);

                Vector3 offsettedWorldPosition = Camera.main.ScreenToWorldPoint(offsettedScreenPosition);

                // Keeps the card's own z so the zoom sits at the card's depth.
                cardTableZoomCanvas.transform.position = new Vector3(offsettedWorldPosition.x,
                    offsettedWorldPosition.y, transform.position.z);
            }

            cardTableZoomCanvas.gameObject.SetActive(true);

            // Any earlier delayed zoom is stopped first, so only one is pending at a time.
            if (_trackCardTableHover != null)
            {
                StopCoroutine(_trackCardTableHover);
                _trackCardTableHover = null;
            }

            _trackCardTableHover = StartCoroutine(ShowCardBackWithDelay(delayBeforeShowingBack));
        }
        else
        {
            if (TutorialDragManager.Instance.IsDragging()) return;

            // An enter less than 3 px from where the previous hover began is ignored;
            // lastPointerPosition is updated only when a hover does start.
            if (Vector2.Distance(lastPointerPosition, eventData.position) < MovementThreshold)
            {
                return;
            }

            // Other hand cards stop catching the pointer while this one is raised; OnPointerExit
            // turns them back on.
            TutorialDragManager.Instance.CallBlockCard(gameObject);
            lastPointerPosition = eventData.position;
            if (_trackCardHover != null)
            {
                StopCoroutine(_trackCardHover);
                _trackCardHover = null;
            }

            _trackCardHover = StartCoroutine(ShowPointerEnter());
        }
    }

    private IEnumerator ShowCardBackWithDelay(float delay)
    {
        yield return new WaitForSeconds(delay);

        // If the pointer left during the delay, OnPointerExit has already deactivated the canvas,
        // so the zoom is not grown.
        if (!cardTableZoomCanvas.gameObject.activeSelf)
        {
            yield break;
        }

        glow.SetActive(true);
        // With the default factor the zoom reaches twice the card's original scale in 0.1 s.
        cardTableZoomCanvas.transform.DOScale(originalScale * tableScaleFactor, Duration);
        cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 1;
    }

    IEnumerator ShowPointerEnter()
    {
        if (TutorialDragManager.Instance.IsDragging()) yield break;

        originalPosition = rectTransform.anchoredPosition;
        // The raised card is 1.75 times its scale, 250 units higher, and drawn at sorting order
        // 100 above the rest of the hand.
        cardHandCanvas.transform.DOScale(originalScale * 1.75f, Duration);
        cardHandCanvas.transform.DOLocalMoveY(originalPosition.y + 250f,
            Duration);
        canvas.overrideSorting = true;
        canvas.sortingOrder = 100;
        // A zero duration skips the lerp loop and sets the upright rotation at once.
        StartCoroutine(RotateCardTo(Quaternion.identity, 0f));
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (TutorialDragManager.Instance.IsDragging() || IsFlyCard(gameObject))
        {
            return;
        }

        TutorialDragManager.Instance.CallUnBlockCard(gameObject);

        if (_trackCardHover != null)
        {
            StopCoroutine(_trackCardHover);
            _trackCardHover = null;
        }

        // Table cards only hide their zoom here; the hand-card steps below do not apply to them.
        if (IsTableCard(gameObject))
        {
            glow.SetActive(false);
            cardTableZoomCanvas.transform.DOScale(originalScale, Duration);
            cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 0;
            cardTableZoomCanvas.gameObject.SetActive(false);
            return;
        }

        cardHandCanvas.transform.DOLocalMoveY(originalPosition.y, Duration);
        cardHandCanvas.transform.DOScale(originalScale, Duration);
        canvas.overrideSorting = false;
        // Without a recorded parent the hand is not rearranged; SetOriginalParent supplies one.
        if (originalParent == null)
        {
            return;
        }

        originalParent.GetComponent<UIPlayerHand>().ArrangeCardsInHand();
    }

    private void UpdateAllCardsBrightness()
    {
        // Table cards are never dimmed; hand cards turn grey at half brightness when
        // TutorialManager says their cost cannot be paid.
        if (!IsTableCard(gameObject))
        {
            UpdateCardBrightness(TutorialManager.Instance.CanPayMana(card));
        }
    }

    private void UpdateCardBrightness(bool canPlay)
    {
        if (image == null)
        {
            return;
        }

        image.color = canPlay ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public void BlockCard()
    {
        // With raycasts off this card ignores the pointer; its scale is also reset to 1, 1, 1.
        canvasGroup.blocksRaycasts = false;
        gameObject.transform.localScale = new Vector3(1, 1, 1);
    }

    public void UnBlockCard()
    {
        canvasGroup.blocksRaycasts = true;
        gameObject.transform.localScale = new Vector3(1, 1, 1);
    }

    public void UnblockTableCard()
    {
        if (!IsTableCard(gameObject))
        {
            return;
        }

        glow.SetActive(false);
        cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 0;
        cardTableZoomCanvas.gameObject.SetActive(false);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (IsFlyCard(gameObject))
        {
            return;
        }

        // Entering the discard zone tints the card red, restores pointer input on the other cards,
        // hides table zooms and shrinks the card to 70%.
        if (other.CompareTag("DiscardZone"))
        {
            _isOverDiscardZone = true;
            image.color = new Color(0.792f, 0.498f, 0.498f, 1f);
            TutorialDragManager.Instance.CallUnBlockCard(gameObject);
            TutorialDragManager.Instance.CallUnBlockTableCard();
            transform.DOScale(originalScale * 0.7f, 0.5f).SetEase(Ease.OutBack);
        }

        if (other.CompareTag("DropZone"))
        {
            // Table cards do not react to the drop zone.
            if (transform.CompareTag("CardOnTable"))
            {
                return;
            }

            _isOverDropZone = true;
            image.color = new Color(1, 1, 0.9f);
            transform.DOScale(originalScale * 0.7f, 0.5f).SetEase(Ease.OutBack);
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        // Any trigger exit clears whichever flags are set, whatever collider was left, and brings
        // back the mana-based colour and full scale.
        if (_isOverDiscardZone)
        {
            _isOverDiscardZone = false;
            TutorialDragManager.Instance.CallUnBlockCard(gameObject);
            TutorialDragManager.Instance.CallUnBlockTableCard();
            image.color = TutorialManager.Instance.CanPayMana(card)
                ? Color.white
                : new Color(0.5f, 0.5f, 0.5f, 1f);
            transform.DOScale(originalScale, 0.5f).SetEase(Ease.OutBack);
        }

        if (_isOverDropZone)
        {
            _isOverDropZone = false;
            TutorialDragManager.Instance.CallUnBlockCard(gameObject);
            TutorialDragManager.Instance.CallUnBlockTableCard();
            image.color = TutorialManager.Instance.CanPayMana(card)
                ? Color.white
                : new Color(0.5f, 0.5f, 0.5f, 1f);
            transform.DOScale(originalScale, 0.5f).SetEase(Ease.OutBack);
        }
    }

    public void SetOriginalParent(Transform newParent)
    {
        originalParent = newParent;
    }

    public void UpdateText()
    {
        if (card != null)
        {
            SetCard(card);
        }
    }

    public void SetCard(Card currentCard)
    {
        // The card is stored before the readiness check, so a later UpdateText can fill in the
        // texts once the deck is loaded.
        card = currentCard;

        if (!DeckService.IsReady())
        {
            return;
        }

        // Looks up the deck entry by id; a card not in the deck leaves the sprite and texts
        // unchanged.
        var cardData = DeckService.Deck.cards.FirstOrDefault(c => c.card.id == card.id);
        if (cardData == null)
        {
            return;
        }

        image.sprite = cardData.sprite;
        // Texts come from localization keys built from the id, e.g. card.title.5, for both the
        // hand face and the table zoom.
        title.text = LocalizationManager.Instance.GetLocalizedValue("card.title." + card.id);
        description.text = LocalizationManager.Instance.GetLocalizedValue("card.description." + card.id);
        coast.text = cardData.card.coast.ToString();
        imageZoomTable.sprite = cardData.sprite;
        titleZoomTable.text = LocalizationManager.Instance.GetLocalizedValue("card.title." + card.id);
        descriptionZoomTable.text = LocalizationManager.Instance.GetLocalizedValue("card.description." + card.id);
        coastZoomTable.text = cardData.card.coast.ToString();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // The press position, compared in OnBeginDrag against the drag threshold.
        startDragPosition = eventData.position;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Hand cards can be dragged only once the tutorial is past step 6.
        if (IsTableCard(gameObject) || TutorialManager.Instance.currentStep <= 6)
        {
            return;
        }

        if (TutorialDragManager.Instance.IsDragging())
        {
            return;
        }

        // Only the card whose id matches the one the tutorial allows to play or to destroy can be
        // picked up.
        if ((TutorialManager.Instance.canPlayCard != card.id) &&
            (TutorialManager.Instance.canDestroyCard != card.id))
        {
            return;
        }

        if (_trackCardHover != null)
        {
            StopCoroutine(_trackCardHover);
            _trackCardHover = null;
        }

        // With a threshold of 0, any movement since the press starts the drag; a drag at the exact
        // press position is ignored.
        if (Vector2.Distance(startDragPosition, eventData.position) > DragThreshold)
        {
            TutorialDragManager.Instance.StartDragging(gameObject);
            TutorialDragManager.Instance.CallUnBlockCard(gameObject);

            cardHandCanvas.transform.DOScale(originalScale, Duration);
            cardHandCanvas.transform.DOLocalMoveY(originalPosition.y, Duration);
            // The return position and rotation are recorded here, and raycasts are turned off so
            // the pointer reaches whatever lies under the dragged card.
            originalPosition = rectTransform.anchoredPosition;
            originalRotation = transform.rotation;
            canvasGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Tween length in seconds for hover and zoom scaling and moves.
    /// </summary>
    private const float Duration = 0.1f;
    private Vector2 startDragPosition;
    private const float DragThreshold = 0f;
    private Vector2 lastPointerPosition;
    /// <summary>
    /// Minimum pointer move, in screen pixels, between two hover starts.
    /// </summary>
    private const float MovementThreshold = 3f;
    private Transform tableHandTransform;
    private Vector3 originalLocalPosition, originalScale;

    public void OnDrag(PointerEventData eventData)
    {
        if (IsTableCard(gameObject))
        {
            return;
        }

        // Only the card that won StartDragging moves; drags begun on a refused card are ignored
        // here.
        if (TutorialDragManager.Instance.currentlyDragging != gameObject)
        {
            return;
        }

        if (canvas == null)
        {
            return;
        }

        canvas.overrideSorting = true;
        canvas.sortingOrder = 100;
        // The screen-pixel delta divided by the canvas scale gives canvas units: a 10 px move on a
        // canvas scaled by 2 moves the card 5 units.
        rectTransform.anchoredPosition += eventData.delta / canvas.scaleFactor;

        // Below y -50 the card shows the same red, shrunken look as over the discard zone;
        // OnEndDrag uses the same line to destroy it.
        if (rectTransform.anchoredPosition.y < -50)
        {
            image.color = new Color(0.792f, 0.498f, 0.498f, 1f);
            TutorialDragManager.Instance.CallUnBlockCard(gameObject);
            TutorialDragManager.Instance.CallUnBlockTableCard();
            transform.DOScale(originalScale * 0.7f, 0.5f).SetEase(Ease.OutBack);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (IsTableCard(gameObject))
        {
            return;
        }

        if (TutorialDragManager.Instance.currentlyDragging != gameObject)
        {
            return;
        }

        TutorialDragManager.Instance.CallUnBlockCard(gameObject);
        TutorialDragManager.Instance.CallUnBlockTableCard();
        canvas.overrideSorting = false;

        canvasGroup.blocksRaycasts = false;
        // The card is played only if a drop-zone trigger is active, the pointer is over some
        // object, the discard zone is not, and the mana can be paid.
        if (_isOverDropZone && eventData.pointerEnter != null &&
            !_isOverDiscardZone && TutorialManager.Instance.CanPayMana(card))
        {
            DOTween.Kill(transform);
            TutorialManager.Instance.PlayCardOnTable(card);
            // The drag slot stays taken for 0.2 s more, so other cards cannot hover or start a
            // drag in that time.
            StartCoroutine(PauseForStopDragging(0.2f));
        }
        else if (rectTransform.anchoredPosition.y < -50 && TutorialManager.Instance.canPlayCard != card.id)
        {
            TutorialDragManager.Instance.CallUnBlockCard(gameObject);
            DOTween.Kill(transform);
            TutorialManager.Instance.DestroyHandCard(card);
            GameObject.Find("vfxExplosionCard")
                .GetComponent<ExplosionCardManager>()
                .PlayCardDestroyEffect();
        }
        else
        {
            // Otherwise the card goes back. All running coroutines stop, hover ones included; the
            // hand is rearranged after 0.2 s while the card slides and turns back over 0.15 s, and
            // MoveCardTo frees the drag slot.
            StopAllCoroutines();
            UpdateAllCardsBrightness();
            StartCoroutine(PauseForDragHand(0.2f));
            StartCoroutine(MoveCardTo(originalPosition, 0.15f));
            StartCoroutine(RotateCardTo(originalRotation, 0.15f));
        }

        canvasGroup.blocksRaycasts = true;
    }

    private bool IsTableCard(GameObject cardObject)
    {
        return cardObject.CompareTag("CardOnTable");
    }

    private bool IsFlyCard(GameObject cardObject)
    {
        return cardObject.CompareTag("Fly");
    }

    /// <summary>
    /// Waits by summing frame times, so the real wait ends on the first frame at or past the
    /// interval; at 60 fps, 0.2 s takes about 12 frames.
    /// </summary>
    private IEnumerator PauseForStopDragging(float durationInterval)
    {
        var time = 0f;

        while (time < durationInterval)
        {
            time += Time.deltaTime;
            yield return null;
        }

        TutorialDragManager.Instance.StopDragging(gameObject);
    }

    private IEnumerator PauseForDragHand(float durationInterval)
    {
        var time = 0f;

        while (time < durationInterval)
        {
            time += Time.deltaTime;
            yield return null;
        }

        originalParent.GetComponent<UIPlayerHand>().ArrangeCardsInHand();
    }

    IEnumerator RotateCardTo(Quaternion targetRotation, float durationInterval)
    {
        var time = 0f;
        var startRotation = transform.rotation;

        while (time < durationInterval)
        {
            // The fraction time/duration goes from 0 toward 1; the line after the loop sets the
            // exact target, because the loop stops before reaching it.
            transform.rotation = Quaternion.Lerp(startRotation, targetRotation, time / durationInterval);
            time += Time.deltaTime;
            yield return null;
        }

        transform.rotation = targetRotation;
    }

    private IEnumerator MoveCardTo(Vector2 targetPosition, float durationInterval)
    {
        transform.DOScale(originalScale , 0.5f).SetEase(Ease.OutBack);
        var time = 0f;
        var startPosition = rectTransform.anchoredPosition;

        while (time < durationInterval)
        {
            rectTransform.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, time / durationInterval);
            time += Time.deltaTime;
            yield return null;
        }

        rectTransform.anchoredPosition = targetPosition;
        // Releases the drag slot only when the slide ends, then asks the hand to lay out its cards
        // again.
        TutorialDragManager.Instance.StopDragging(gameObject);
        originalParent.GetComponent<UIPlayerHand>().ArrangeCardsInHand();
    }
}
