/*
 * Drives one card's UI in the local player's hand and on the table: hover or click zoom, drag and
 * drop onto a drop zone, dropping the card, and tinting by whether its mana can be paid. The
 * GameObject tag decides the role: "CardOnTable" cards get a side zoom canvas and a looping float
 * animation, "Fly" cards ignore pointer input, and all others behave as hand cards. Pointer and
 * drag handlers check and update the DragManager singleton, which tracks the dragged card and is
 * asked to block or unblock cards, while Player.LocalPlayer supplies turn, match and mana state
 * and performs placement or drop. Positions, rotation and scale recorded in Awake or when a hover
 * or drag starts are what the return animations restore.
 */
using System.Collections;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UICard : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler,
    IPointerExitHandler, ILocalizable, IPointerDownHandler, IPointerClickHandler
{
    /// <summary>
    /// Card shown by this object; SetCard assigns it and every lookup by id, mana check and
    /// placement call reads it.
    /// </summary>
    [SerializeField]
    public Card card;

    [SerializeField] private Canvas cardHandCanvas; // Canvas for the card in the hand
    [SerializeField] private Canvas cardTableZoomCanvas; // Canvas for the card on the table with zoom effect


    [SerializeField] private TextMeshProUGUI title;
    /// <summary>
    /// Shows the coast value of the matching DeckService entry, written as plain text by SetCard.
    /// </summary>
    [SerializeField] private TextMeshProUGUI coast;
    [SerializeField] private TextMeshProUGUI description;
    [SerializeField] private Image image;
    [SerializeField] private Image maskImage;
    /// <summary>
    /// Active only while the table zoom is shown; ShowCardBackWithDelay turns it on and pointer
    /// exit or UnblockTableCard turn it off.
    /// </summary>
    [SerializeField] private GameObject glow;

    /// <summary>
    /// These zoom-table fields mirror the hand-face fields and SetCard fills both sets from the
    /// same deck entry and localization keys.
    /// </summary>
    [SerializeField] private TextMeshProUGUI titleZoomTable;
    [SerializeField] private TextMeshProUGUI coastZoomTable;
    [SerializeField] private TextMeshProUGUI descriptionZoomTable;
    [SerializeField] private Image imageZoomTable;

    /// <summary>
    /// Crystal and mana sprites are picked by card.type in SetCard; a type other than Blue, Green
    /// or Red leaves the current sprites in place.
    /// </summary>
    [SerializeField] private Image crystalColor;
    [SerializeField] private Image crystalZoomColor;
    [SerializeField] private Sprite crystalBlueSprite;
    [SerializeField] private Sprite crystalGreenSprite;
    [SerializeField] private Sprite crystalRedSprite;

    [SerializeField] private Image manaColor;
    [SerializeField] private Image manaZoomColor;
    [SerializeField] private Sprite manaBlueSprite;
    [SerializeField] private Sprite manaGreenSprite;
    [SerializeField] private Sprite manaRedSprite;


    /// <summary>
    /// Anchored position saved when a hover, click zoom or drag begins; unzoom animations and a
    /// failed drop return to it.
    /// </summary>
    private Vector2 originalPosition;
    private RectTransform rectTransform;
    /// <summary>
    /// Rotation captured at drag start and restored when the drop does not place the card.
    /// </summary>
    private Quaternion originalRotation;
    /// <summary>
    /// Hand container whose UIPlayerHand component re-lays out the cards after a zoom closes or a
    /// drag ends; taken from the parent in Awake.
    /// </summary>
    private Transform originalParent;
    private CanvasGroup canvasGroup;
    private Canvas canvas;
    /// <summary>
    /// Set only by a "DropZone" trigger entry and cleared on trigger exit; OnEndDrag requires it
    /// before placing the card.
    /// </summary>
    public bool isOverDropZone = false;

    private const float Duration = 0.1f; // *Duration of the tween
    /// <summary>
    /// Wait before the table zoom scales in; if the pointer leaves first, the zoom canvas is
    /// inactive and the coroutine stops without showing it.
    /// </summary>
    [SerializeField] private float delayBeforeShowingBack = 0.1f;
    public GameObject clickRegisterPanel;


    /// <summary>
    /// Pointer position at press, compared with the position at drag start to decide whether a drag
    /// really begins.
    /// </summary>
    private Vector2 startDragPosition;
    /// <summary>
    /// With zero, any nonzero movement between press and drag start begins a drag; only exactly
    /// zero distance is ignored.
    /// </summary>
    private const float DragThreshold = 0f; // *px
    /// <summary>
    /// A hand-card hover is ignored when the pointer is closer than this to the last accepted hover
    /// position; with 3, re-entering 2 px away does nothing.
    /// </summary>
    [SerializeField] private float movementThreshold = 3f;
    /// <summary>
    /// Multiplies originalScale for the table zoom, so a scale of (1,1,1) becomes (2,2,2) with the
    /// default.
    /// </summary>
    public float tableScaleFactor = 2f;
    private Vector2 lastPointerPosition;
    private Transform tableHandTransform;
    private Vector3 originalLocalPosition;
    /// <summary>
    /// Float animation settings: vertical bob distance, y-axis rotation angle and the bob period
    /// used by StartFloatingAnimation.
    /// </summary>
    [SerializeField] private float amplitudeY = 1f;
    [SerializeField] private float amplitudeRotation = 1f;
    [SerializeField] private float duration2 = 5f;

    /// <summary>
    /// Handles kept so a new hover or a drag can stop the previous hover coroutine before starting
    /// another.
    /// </summary>
    private Coroutine _trackCardHover;
    private Coroutine _trackCardTableHover;
    /// <summary>
    /// Scale captured in Awake; every zoom, shrink and restore multiplies or returns to it.
    /// </summary>
    private Vector3 originalScale;

    /// <summary>
    /// Tints chosen by ApplyPlayabilityTint: warm for affordable cards near the table, white for
    /// affordable elsewhere, grey when mana cannot be paid.
    /// </summary>
    private static readonly Color PlayableWarm  = new Color(1f, 1f, 0.9f, 1f); // subtle warm glow
    private static readonly Color PlayableNormal = Color.white;
    private static readonly Color DisabledTint  = new Color(0.5f, 0.5f, 0.5f, 1f);

    /// <summary>
    /// Registers for localization, then caches the components and the parent canvas whose sorting
    /// is overridden to draw a lifted card above its neighbours.
    /// </summary>
    private void Awake()
    {
        LocalizationManager.Instance.RegisterLocalizedComponent(this);
        rectTransform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        canvas = GetComponentInParent<Canvas>();
        originalParent = transform.parent;
        originalScale = transform.localScale;

        // Base height for the float animation's bob on table cards.
        originalLocalPosition = transform.localPosition;
    }


    /// <summary>
    /// Unregisters only when the manager still exists, then kills tweens on the card and its zoom
    /// canvas so none keep animating a destroyed transform.
    /// </summary>
    private void OnDestroy()
    {
        if (LocalizationManager.Instance != null) LocalizationManager.Instance.UnregisterLocalizedComponent(this);

        transform.DOKill();
        if (cardTableZoomCanvas != null)
            cardTableZoomCanvas.transform.DOKill();
    }

    /// <summary>
    /// Mana changes re-run the tint while enabled; OnDisable removes the same handler so disabled
    /// cards stop reacting.
    /// </summary>
    private void OnEnable()
    {
        Player.LocalPlayer.OnManaUpdated += UpdateAllCardsBrightness;
    }

    /// <summary>
    /// A disabled card is unblocked in DragManager and its tweens are stopped before the mana
    /// handler is removed.
    /// </summary>
    private void OnDisable()
    {
        DragManager.Instance.CallUnBlockCard(gameObject);
        transform.DOKill();
        Player.LocalPlayer.OnManaUpdated -= UpdateAllCardsBrightness;
    }

    /// <summary>
    /// Sets the first tint and, for table cards only, starts the float loop; the card is unblocked
    /// only when it is the local player's turn.
    /// </summary>
    private void Start()
    {
        UpdateAllCardsBrightness();
        StartFloatingAnimation();
        if (!Player.LocalPlayer.MyTurn) return;
        DragManager.Instance.CallUnBlockCard(gameObject);
    }

    /// <summary>
    /// Table cards open a side zoom after a delay; hand cards pass several guards, get blocked in
    /// DragManager, highlight the opponent card at the same hand index and zoom in place.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (IsFlyCard(gameObject)) return;

        if (IsTableCard(gameObject))
        {
            // No table zoom opens while any card is being dragged.
            if (DragManager.Instance.IsDragging()) return;

            // * place the zoomed table card beside this card, towards the centre of the screen
            var worldPos = transform.position;
            if (Camera.main != null)
            {
                var screenPos = Camera.main.WorldToScreenPoint(worldPos);
                // Integer division; with a 1920 px screen and a card at x 1500, the point is right
                // of 960, so the zoom lands at 1500 - 288 = 1212 px.
                var halfScreenWidth = Screen.width / 2;
                var moveOffsetPx = Screen.width * 0.15f;
                Vector3 newScreenPos;
                if (screenPos.x > halfScreenWidth)
                    newScreenPos = new Vector3(screenPos.x - moveOffsetPx, screenPos.y, screenPos.z);
                else
                    newScreenPos = new Vector3(screenPos.x + moveOffsetPx, screenPos.y, screenPos.z);
                var newWorldPos = Camera.main.ScreenToWorldPoint(newScreenPos);

                // Only the converted x and y are used; z keeps the card's own depth.
                cardTableZoomCanvas.transform.position = new Vector3(newWorldPos.x, newWorldPos.y, transform.position.z);
            }

            // Activated before the delayed coroutine, which re-checks activeSelf so an exit in the
            // meantime cancels the zoom.
            cardTableZoomCanvas.gameObject.SetActive(true);
            // * start the desired routine:
            if (_trackCardTableHover != null)
            {
                StopCoroutine(_trackCardTableHover);
                _trackCardTableHover = null;
            }

            _trackCardTableHover = StartCoroutine(ShowCardBackWithDelay(delayBeforeShowingBack));
            return;
        }

        if (DragManager.Instance.useClickToZoom) return;
        if (Player.LocalPlayer.currentMatch == null) return;
        if (Player.LocalPlayer.currentMatch.matchFinished) return;
        if (DragManager.Instance.IsDragging()) return;
        // lastPointerPosition starts at (0,0) and only changes on an accepted hover, so small
        // pointer jitter does not restart the zoom.
        if (Vector2.Distance(lastPointerPosition, eventData.position) < movementThreshold) return;
        DragManager.Instance.CallBlockCard(gameObject);

        // An index of -1 means no match and skips the opponent highlight.
        var index = Player.LocalPlayer.GetCardIndexById(card.id);
        if (index != -1) Player.LocalPlayer.HighlightOpponentCard(index);

        lastPointerPosition = eventData.position;

        if (_trackCardHover != null)
        {
            StopCoroutine(_trackCardHover);
            _trackCardHover = null;
        }

        _trackCardHover = StartCoroutine(ShowPointerEnter());
    }


    /// <summary>
    /// After the delay, shows the glow, scales the zoom canvas to tableScaleFactor and makes it
    /// visible through its CanvasGroup alpha.
    /// </summary>
    private IEnumerator ShowCardBackWithDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        if (!cardTableZoomCanvas.gameObject.activeSelf) yield break;
        glow.SetActive(true);

        cardTableZoomCanvas.transform.DOScale(originalScale * tableScaleFactor, Duration);
        cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 1;
    }

    /// <summary>
    /// Has no yield after the drag check, so it runs to completion inside StartCoroutine: saves the
    /// restore position, doubles the hand canvas scale, lifts it 250 units and raises sorting to
    /// 100.
    /// </summary>
    private IEnumerator ShowPointerEnter()
    {
        if (DragManager.Instance.IsDragging()) yield break;
        originalPosition = rectTransform.anchoredPosition;
        cardHandCanvas.transform.DOScale(originalScale * 2f, Duration);
        cardHandCanvas.transform.DOLocalMoveY(originalPosition.y + 250f, Duration);

        canvas.overrideSorting = true;
        canvas.sortingOrder = 100;
        // With a duration of 0 the rotation loop never runs and the card is set upright at once.
        StartCoroutine(RotateCardTo(Quaternion.identity, 0f));
    }

    /// <summary>
    /// Leaving a card closes its zoom, except while this card is the one being dragged, or while
    /// another drag runs and this hand card is not zoomed.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (IsFlyCard(gameObject)) return;
        if (DragManager.Instance.IsDragging() && DragManager.Instance.currentlyDragging == gameObject) return;

        // Compares only the x scale within 0.01; a hand canvas at 1.5 against an original of 1
        // counts as zoomed, including mid-tween.
        var isUIState = !IsTableCard(gameObject) &&
                        Mathf.Abs(cardHandCanvas.transform.localScale.x - originalScale.x) >
                        0.01f; // the hand card is currently zoomed and can be closed
        if (DragManager.Instance.IsDragging() && !isUIState) return;

        DragManager.Instance.CallUnBlockCard(gameObject);

        if (_trackCardHover != null)
        {
            StopCoroutine(_trackCardHover);
            _trackCardHover = null;
        }

        if (IsTableCard(gameObject))
        {
            // Table cards hide the glow, shrink the zoom canvas back and hide it, which also stops
            // a pending ShowCardBackWithDelay from showing it.
            glow.SetActive(false);
            cardTableZoomCanvas.transform.DOScale(originalScale, Duration);
            cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 0;
            cardTableZoomCanvas.gameObject.SetActive(false);
            return;
        }

        // In click-to-zoom mode the zoom is closed by CloseCard instead of pointer exit.
        if (DragManager.Instance.useClickToZoom) return;
        Player.LocalPlayer.HighlightOpponentCardDisable();
        if (isUIState)
        {
            cardHandCanvas.transform.DOLocalMoveY(originalPosition.y, Duration);
            cardHandCanvas.transform.DOScale(originalScale, Duration);

            canvas.overrideSorting = false;

            // The hand re-lays out after the zoom is reversed; a missing parent or component skips
            // this.
            originalParent?.GetComponent<UIPlayerHand>()?.ArrangeCardsInHand();
        }
    }


    /// <summary>
    /// Right click drops the card on the local turn, killing its tweens first; other buttons only
    /// matter in click-to-zoom mode, where DragManager.OnCardClicked receives the card.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            if (!CanInteractWithCard()) return;
            if (Player.LocalPlayer.MyTurn)
            {
                transform.DOKill();
                Player.LocalPlayer.DropLocalCard(card.id);
            }

            return;
        }

        if (!DragManager.Instance.useClickToZoom) return;
        if (!CanInteractWithCard()) return;
        DragManager.Instance.OnCardClicked(this);
    }

    /// <summary>
    /// Follows the same path as a non-right click, handing the card to DragManager.OnCardClicked
    /// when interaction is allowed.
    /// </summary>
    public void ClickOutsideCard()
    {
        if (!DragManager.Instance.useClickToZoom) return;
        if (!CanInteractWithCard()) return;
        DragManager.Instance.OnCardClicked(this);
    }


    /// <summary>
    /// Click-to-zoom counterpart of the hover zoom: same doubling and sorting, but lifts 400 units
    /// instead of 250.
    /// </summary>
    public void OpenCard()
    {
        DragManager.Instance.CallBlockCard(gameObject);
        originalPosition = rectTransform.anchoredPosition;
        AnimateCardZoomIn(2f, 400f);
        StartCoroutine(RotateCardTo(Quaternion.identity, 0f));
    }

    /// <summary>
    /// Reverses OpenCard or a hover zoom to the saved position and scale, re-lays out the hand,
    /// clears the highlight and stops any hover coroutine.
    /// </summary>
    public void CloseCard()
    {
        DragManager.Instance.CallUnBlockCard(gameObject);
        cardHandCanvas.transform.DOLocalMoveY(originalPosition.y, Duration);
        cardHandCanvas.transform.DOScale(originalScale, Duration);

        canvas.overrideSorting = false;
        if (originalParent != null)
        {
            var playerHand = originalParent.GetComponent<UIPlayerHand>();

            if (playerHand != null) playerHand.ArrangeCardsInHand();
        }

        Player.LocalPlayer.HighlightOpponentCardDisable();
        if (_trackCardHover != null)
        {
            StopCoroutine(_trackCardHover);
            _trackCardHover = null;
        }
    }


    // *trigers for dropZones
    private void OnTriggerEnter2D(Collider2D other)
    {
        // Only non-table hand cards react to a "DropZone" collider: the flag is set, the tint goes
        // warm or grey by mana, and the card shrinks to 0.7 of its size over 0.5 s.
        if (IsFlyCard(gameObject)) return;
        if (other.CompareTag("DropZone"))
        {
            if (transform.CompareTag("CardOnTable")) return;
            isOverDropZone = true;
            ApplyPlayabilityTint(Player.LocalPlayer.CanPayMana(card), true);
            transform.DOScale(originalScale * 0.7f, 0.5f).SetEase(Ease.OutQuad);
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        // Runs for any collider exit while the flag is set, unblocking cards, restoring the grey
        // or white tint and full size.
        if (isOverDropZone)
        {
            isOverDropZone = false;
            DragManager.Instance.CallUnBlockCard(gameObject);
            DragManager.Instance.CallUnBlockTableCard();

            ApplyPlayabilityTint(Player.LocalPlayer.CanPayMana(card), false);
            transform.DOScale(originalScale, 0.5f).SetEase(Ease.OutQuad);
        }
    }


    /// <summary>
    /// With blocksRaycasts false the card receives no pointer events; both methods also reset
    /// localScale to exactly (1,1,1), not to originalScale.
    /// </summary>
    public void BlockCard()
    {
        canvasGroup.blocksRaycasts = false;
        Player.LocalPlayer.HighlightOpponentCardDisable();
        gameObject.transform.localScale = new Vector3(1, 1, 1);
    }

    public void UnBlockCard()
    {
        canvasGroup.blocksRaycasts = true;
        Player.LocalPlayer.HighlightOpponentCardDisable();
        gameObject.transform.localScale = new Vector3(1, 1, 1);
    }

    /// <summary>
    /// Hides the zoom and glow on table cards; hand cards are left unchanged.
    /// </summary>
    public void UnblockTableCard()
    {
        if (!IsTableCard(gameObject)) return;
        glow.SetActive(false);
        cardTableZoomCanvas.GetComponent<CanvasGroup>().alpha = 0;
        cardTableZoomCanvas.gameObject.SetActive(false);
    }


    /// <summary>
    /// Handler for OnManaUpdated; table cards keep their colour.
    /// </summary>
    private void UpdateAllCardsBrightness()
    {
        if (!IsTableCard(gameObject)) UpdateCardBrightness(Player.LocalPlayer.CanPayMana(card));
    }

    /// <summary>
    /// Skips the tint when no image is assigned; otherwise affordable cards get the warm tint and
    /// others the grey one.
    /// </summary>
    private void UpdateCardBrightness(bool canPlay)
    {
        if (image == null) return;
        // playable = warmer/brighter; not playable = greyed out
        ApplyPlayabilityTint(Player.LocalPlayer.CanPayMana(card), true);
    }


    /// <summary>
    /// Replaces the container whose UIPlayerHand is asked to re-lay out the cards.
    /// </summary>
    public void SetOriginalParent(Transform newParent)
    {
        originalParent = newParent;
    }

    public void UpdateText()
    {
        // Re-applies the stored card so texts are fetched again from LocalizationManager.
        if (card != null) SetCard(card);
    }

    /// <summary>
    /// The card is stored before the readiness check, so UpdateText can fill the visuals later; if
    /// the deck is not ready or has no entry with this id, the visuals stay as they were.
    /// </summary>
    public void SetCard(Card currentCard)
    {
        card = currentCard;

        if (!DeckService.IsReady()) return;
        var cardData = DeckService.Deck.cards.FirstOrDefault(c => c.card.id == card.id);
        if (cardData == null) return;

        Sprite crystalSprite = null;
        Sprite manaSprite = null;

        switch (card.type)
        {
            case CardType.Blue:
                crystalSprite = crystalBlueSprite;
                manaSprite = manaBlueSprite;
                break;
            case CardType.Green:
                crystalSprite = crystalGreenSprite;
                manaSprite = manaGreenSprite;
                break;
            case CardType.Red:
                crystalSprite = crystalRedSprite;
                manaSprite = manaRedSprite;
                break;
        }

        if (crystalSprite != null)
        {
            if (crystalColor != null) crystalColor.sprite = crystalSprite;

            if (crystalZoomColor != null) crystalZoomColor.sprite = crystalSprite;
        }

        if (manaSprite != null)
        {
            if (manaColor != null) manaColor.sprite = manaSprite;

            if (manaZoomColor != null) manaZoomColor.sprite = manaSprite;
        }

        image.sprite = cardData.sprite;
        // Keys are built from the id, so a card with id 7 reads "card.title.7" and
        // "card.description.7".
        title.text = LocalizationManager.Instance.GetLocalizedValue($"card.title.{card.id}");
        description.text =
            LocalizationManager.Instance.GetLocalizedValue($"card.description.{card.id}");
        coast.text = cardData.card.coast.ToString();

        imageZoomTable.sprite = cardData.sprite;
        titleZoomTable.text = LocalizationManager.Instance.GetLocalizedValue($"card.title.{card.id}");
        descriptionZoomTable.text =
            LocalizationManager.Instance.GetLocalizedValue($"card.description.{card.id}");
        coastZoomTable.text = cardData.card.coast.ToString();

        // Card height follows its hand index: 0 gives 250, 1 gives 270, 2 gives 290; any other
        // index, including -1, keeps the current height.
        var cardIndex = Player.LocalPlayer.GetCardIndexById(card.id);
        var cardRectTransform = GetComponent<RectTransform>();

        switch (cardIndex)
        {
            case 0:
                cardRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 250f);
                break;
            case 1:
                cardRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 270f);
                break;
            case 2:
                cardRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 290f);
                break;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        startDragPosition = eventData.position;
    }

    /// <summary>
    /// Only a hand card may start a drag, one card at a time and only inside a match; a pending
    /// hover zoom is stopped first.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (IsTableCard(gameObject)) return;
        if (DragManager.Instance.IsDragging()) return;
        if (Player.LocalPlayer.currentMatch == null) return;

        if (_trackCardHover != null)
        {
            StopCoroutine(_trackCardHover);
            _trackCardHover = null;
        }

        if (Vector2.Distance(startDragPosition, eventData.position) > DragThreshold)
        {
            DragManager.Instance.StartDragging(gameObject);
            DragManager.Instance.CallUnBlockCard(gameObject);
            // The unzoom returns to the position saved at hover start; only afterwards is
            // originalPosition overwritten with the current spot, which becomes the return target
            // for a failed drop.
            cardHandCanvas.transform.DOScale(originalScale, Duration);
            cardHandCanvas.transform.DOLocalMoveY(originalPosition.y, Duration);
            originalPosition = rectTransform.anchoredPosition;
            originalRotation = transform.rotation;
            // Turning off raycasts on the dragged card lets the pointer hit what lies beneath,
            // which OnEndDrag reads through eventData.pointerEnter.
            canvasGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Only the card registered in DragManager moves; each frame updates its tint and size, then
    /// lifts it above other cards and follows the pointer.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (IsTableCard(gameObject)) return;
        if (DragManager.Instance.currentlyDragging != gameObject) return;
        Player.LocalPlayer.HighlightOpponentCardDisable();


        // if the card is down buy his y position placemant 
        if (rectTransform.anchoredPosition.y < -50)
        {
            // Below an anchored y of -50, for example -60, the card turns reddish and shrinks to
            // 0.7, marking a drop.
            image.color = new Color(202f / 255f, 127f / 255f, 127f / 255f, 1f);
            maskImage.color = new Color(202f / 255f, 127f / 255f, 127f / 255f, 1f);
            DragManager.Instance.CallUnBlockCard(gameObject);
            DragManager.Instance.CallUnBlockTableCard();

            transform.DOScale(originalScale * 0.7f, 0.5f).SetEase(Ease.OutQuad);
        }
        else if (!isOverDropZone)
        {
            DragManager.Instance.CallUnBlockCard(gameObject);
            DragManager.Instance.CallUnBlockTableCard();

            ApplyPlayabilityTint(Player.LocalPlayer.CanPayMana(card), true);
            transform.DOScale(originalScale, 0.5f).SetEase(Ease.OutQuad);
        }


        if (canvas == null) return;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 100;
        // Pointer delta is in screen pixels; a 20 px move on a canvas with scaleFactor 2 moves the
        // card 10 canvas units, keeping it under the pointer.
        rectTransform.anchoredPosition += eventData.delta / canvas.scaleFactor;
    }

    /// <summary>
    /// Placement needs the drop-zone flag, a hit under the pointer, the local turn and payable
    /// mana; otherwise the card animates back, and a card released below y -50 on the local turn is
    /// dropped.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (IsTableCard(gameObject)) return;
        if (DragManager.Instance.currentlyDragging != gameObject) return;
        DragManager.Instance.CallUnBlockCard(gameObject);
        DragManager.Instance.CallUnBlockTableCard();
        canvas.overrideSorting = false;
        canvasGroup.blocksRaycasts = false;

        // The not-your-turn alert shows at the end of every drag made outside the local turn.
        if (!Player.LocalPlayer.MyTurn)
            GameAlertManager.Instance?.ShowAlert(
                LocalizationManager.Instance.GetLocalizedValue("player-notification-not-your-turn"));

        Player.LocalPlayer.HighlightOpponentCardDisable();
        if (isOverDropZone && eventData.pointerEnter != null && Player.LocalPlayer.MyTurn &&
            Player.LocalPlayer.CanPayMana(card))
        {
            transform.DOKill();
            Player.LocalPlayer.PlaceLocalCardOnTable(card.id);
            // DragManager is released 0.2 s after placement.
            StartCoroutine(PauseForStopDragging(0.2f));
        }
        else
        {
            if (isOverDropZone && !Player.LocalPlayer.CanPayMana(card) && Player.LocalPlayer.MyTurn)
                GameAlertManager.Instance?.ShowAlert(
                    LocalizationManager.Instance.GetLocalizedValue("player-notification-not-enough-mana"));

            // Cancels pending move, rotate and hover coroutines before starting the return ones so
            // two animations never move the card at once.
            StopAllCoroutines();
            StartCoroutine(PauseForDragHand(0.2f));
            // MoveCardTo's first step runs at once with a lerp factor of 0, leaving the card where
            // it was released, so the bottom check below still sees the drop position.
            StartCoroutine(MoveCardTo(originalPosition, 0.15f));
            StartCoroutine(RotateCardTo(originalRotation, 0.15f));
        }

        canvasGroup.blocksRaycasts = true;

        // if the card is down buy his y position placemant 
        if (rectTransform.anchoredPosition.y < -50 && Player.LocalPlayer.MyTurn)
        {
            transform.DOKill();
            Player.LocalPlayer.DropLocalCard(card.id);
        }
    }

    /// <summary>
    /// Snaps the hand canvas back to the original scale and saved height without animation; tweens
    /// are killed first so none overwrite the snap.
    /// </summary>
    public void ForceRestoreState()
    {
        cardHandCanvas.transform.DOKill();
        cardHandCanvas.transform.localScale = originalScale;
        cardHandCanvas.transform.localPosition = new Vector3(cardHandCanvas.transform.localPosition.x, originalPosition.y,
            cardHandCanvas.transform.localPosition.z);
        canvas.overrideSorting = false;
    }

    /// <summary>
    /// Interaction is refused for table cards, outside a match, after the match ends, and during
    /// any drag.
    /// </summary>
    private bool CanInteractWithCard()
    {
        if (IsTableCard(gameObject)) return false;
        if (Player.LocalPlayer.currentMatch == null) return false;
        if (Player.LocalPlayer.currentMatch.matchFinished) return false;
        if (DragManager.Instance.IsDragging()) return false;
        return true;
    }

    private void AnimateCardZoomIn(float scaleMultiplier, float offsetY)
    {
        cardHandCanvas.transform.DOScale(originalScale * scaleMultiplier, Duration);
        cardHandCanvas.transform.DOLocalMoveY(originalPosition.y + offsetY, Duration);
        canvas.overrideSorting = true;
        canvas.sortingOrder = 100;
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
    /// Table cards shrink to 0.85 and start infinite yoyo loops; the rotation uses half the bob
    /// period, so it swings twice per bob cycle until DOKill stops them.
    /// </summary>
    private void StartFloatingAnimation()
    {
        if (!transform.CompareTag("CardOnTable")) return;

        transform.DOScale(originalScale * 0.85f, 0.5f).SetEase(Ease.OutQuad);
        transform.DOLocalMoveY(originalLocalPosition.y + amplitudeY, duration2).SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
        transform.DOLocalRotate(new Vector3(0, amplitudeRotation, 0), duration2 / 2).SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
    }

    /// <summary>
    /// Waits in frames using scaled delta time, then releases the card in DragManager.
    /// </summary>
    private IEnumerator PauseForStopDragging(float durationInterval)
    {
        var time = 0f;
        while (time < durationInterval)
        {
            time += Time.deltaTime;
            yield return null;
        }

        DragManager.Instance.StopDragging(gameObject);
    }

    /// <summary>
    /// Re-lays out the hand after the wait; it reads UIPlayerHand from originalParent without a
    /// null check.
    /// </summary>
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


    /// <summary>
    /// Lerps from the current rotation; the final assignment sets the exact target even when the
    /// last frame stopped short.
    /// </summary>
    private IEnumerator RotateCardTo(Quaternion targetRotation, float durationInterval)
    {
        var time = 0f;
        var startRotation = transform.rotation;

        while (time < durationInterval)
        {
            transform.rotation = Quaternion.Lerp(startRotation, targetRotation, time / durationInterval);
            time += Time.deltaTime;
            yield return null;
        }

        transform.rotation = targetRotation;
    }


    /// <summary>
    /// Restores scale, slides the anchored position back over the interval (about 9 frames at 60
    /// fps for 0.15 s), then releases the drag and re-lays out the hand.
    /// </summary>
    private IEnumerator MoveCardTo(Vector2 targetPosition, float durationInterval)
    {
        transform.DOScale(originalScale, 0.5f).SetEase(Ease.OutQuad);
        var time = 0f;
        var startPosition = rectTransform.anchoredPosition;

        while (time < durationInterval)
        {
            rectTransform.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, time / durationInterval);
            time += Time.deltaTime;
            yield return null;
        }

        rectTransform.anchoredPosition = targetPosition;
        DragManager.Instance.StopDragging(gameObject);
        originalParent.GetComponent<UIPlayerHand>().ArrangeCardsInHand();
    }

    /// <summary>
    /// Applies one colour to the card image, its mask and the mana icon, skipping any that are not
    /// assigned.
    /// </summary>
    private void ApplyColorToUI(Color c)
    {
        if (image != null) image.color = c;
        if (maskImage != null) maskImage.color = c;
        if (manaColor != null) manaColor.color = c;
    }

    /// <summary>
    /// Applies warm/brighter tint when playable and near table, and a grey tint when not affordable.
    /// </summary>
    private void ApplyPlayabilityTint(bool canPlay, bool warmPlayable)
    {
        // When canPlay is false the grey tint wins whatever warmPlayable says; warmPlayable only
        // chooses between the two playable colours.
        ApplyColorToUI(canPlay ? (warmPlayable ? PlayableWarm : PlayableNormal) : DisabledTint);
    }
}
