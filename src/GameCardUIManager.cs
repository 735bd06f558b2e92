/*
 * Drives the card-game screen's visuals: cards flying into the local and opponent hands, cards
 * landing on the table with damage and heal effects, discards, the opponent-card discard
 * selection, emoji receivers, achievement popups and the deck, spectator and bet labels. Callers
 * reach the single live instance through the static Instance and call its public methods, which
 * mostly start coroutines and DOTween tweens so the work spreads across frames. Most methods
 * change the child lists of opponentTransform, handTransform and tableHandTransform, then
 * re-layout the hand later through UIPlayerHand or UIOpponentHand and renumber the opponent card
 * backs. Many of those follow-ups wait a short delay first, because Unity's Destroy takes effect
 * at the end of the frame and the children would still be counted before then.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameCardUIManager : MonoBehaviour
{
    [SerializeField] private GameObject discardPanel;
    [SerializeField] private TextMeshProUGUI discardValue;
    [SerializeField] private TextMeshProUGUI deckCount;
    [SerializeField] private GameObject deckCountObject;
    [SerializeField] private TextMeshProUGUI spectatorCount;
    [SerializeField] private GameObject spectatorCountObject;
    [SerializeField] private GameObject cardPrefab;
    [SerializeField] private GameObject cardOpponentPrefab;
    [SerializeField] private GameObject smileReceiverPrefab;
    [SerializeField] private RectTransform smileReceiverPlayerAnchor;
    [SerializeField] private RectTransform smileReceiverOpponentAnchor;
    [SerializeField] private GameObject betObject;
    [SerializeField] private TextMeshProUGUI betText;

    public Transform opponentTransform;
    public Transform tableHandTransform;
    public Transform handTransform;
    public Transform deckTransform;
    public CanvasGroup opponentCanvas;
    public CanvasGroup handCanvas;

    /// <summary>
    /// Seconds each card takes to fly from the deck to a hand.
    /// </summary>
    private const float TotalDuration = .3f;
    /// <summary>
    /// Stagger between cards in one batch: card i starts after i * 0.2 s, so three cards start at
    /// 0, 0.2 and 0.4 s.
    /// </summary>
    private const float DelayBetweenCards = .2f;

    /// <summary>
    /// Sorting order given to the most recent table card; each new table card takes the next value
    /// so it draws above earlier ones.
    /// </summary>
    public int currentMaxSortingOrder = 4;

    /// <summary>
    /// Handle of the pending opponent spawn routine, kept so a newer spawn request can stop an
    /// older one that has not yet run.
    /// </summary>
    private Coroutine delayOpponentCard;
    private Coroutine delayPlayerCard;
    /// <summary>
    /// Discard-selection state: how many opponent cards must be picked, whether picking is active,
    /// and the picked child indexes in the order they were picked.
    /// </summary>
    private int maxSelectableCards;
    private bool isSelectingForDiscard;
    private readonly List<int> selectedOpponentCardIndexes = new();

    [SerializeField] private GameObject achievementPopupPrefab;
    [SerializeField] private Transform achievementPopupParent;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; other scripts reach this manager through it.
    /// </summary>
    public static GameCardUIManager Instance { get; private set; }

    private void Awake()
    {
        // The first instance to wake becomes the shared one; any later copy destroys its whole
        // GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Asks the server for a full data sync one second after start; see GetDataWithDelay.
    /// </summary>
    private void Start()
    {
        StartCoroutine(GetDataWithDelay());
    }

    /// <summary>
    /// Clears Instance only when this object is the one registered, so a destroyed duplicate cannot
    /// unset the live manager.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Each id gets its own flight coroutine with a growing delay, so the cards leave the deck one
    /// after another.
    /// </summary>
    public void SpawnPlayerCard(List<string> cardListId)
    {
        for (var i = 0; i < cardListId.Count; i++)
            StartCoroutine(FlyCardToHand(GetCardById(cardListId[i]), handTransform, TotalDuration, i * DelayBetweenCards));
    }

    public void SpawnOpponentCard(int cardsCount)
    {
        // Stopping here cancels only the pending one-second wait; flights it already launched run
        // on as their own coroutines.
        if (delayOpponentCard != null)
        {
            StopCoroutine(delayOpponentCard);
            delayOpponentCard = null;
        }

        delayOpponentCard = StartCoroutine(DelaySpawnOpponentCard(cardsCount));
    }

    /// <summary>
    /// Brings the opponent hand to exactly cardsCount cards after a one-second pause: it destroys
    /// the highest-indexed extras, then flies in the missing ones. The stagger uses the absolute
    /// index, so going from 3 to 5 cards starts the two flights after 0.6 and 0.8 s.
    /// </summary>
    private IEnumerator DelaySpawnOpponentCard(int cardsCount)
    {
        yield return new WaitForSeconds(1);
        var currentCardCount = opponentTransform.childCount;
    
        // Remove excess cards from previous hand
        for (var i = currentCardCount - 1; i >= cardsCount; i--)
            Destroy(opponentTransform.GetChild(i).gameObject);

        // Draw new cards with animation
        for (var i = currentCardCount; i < cardsCount; i++)
            StartCoroutine(FlyCardToOpponentHand(opponentTransform, TotalDuration, i * DelayBetweenCards));
    }
    
    /// <summary>
    /// Same cancel-and-replace pattern as SpawnOpponentCard, but the cards appear in place with no
    /// flight and no one-second wait.
    /// </summary>
    public void SpawnOpponentCardsInstant(int cardsCount)
    {
        if (delayOpponentCard != null)
        {
            StopCoroutine(delayOpponentCard);
            delayOpponentCard = null;
        }
        delayOpponentCard = StartCoroutine(SpawnOpponentCardsInstantRoutine(cardsCount));
    }

    /// <summary>
    /// Because Destroy is deferred, childCount still counts the cards removed just above in this
    /// frame. When shrinking, needToAdd is therefore zero or negative and nothing is added; when
    /// growing, nothing was destroyed. Example: 2 children and a target of 5 gives 3 new cards,
    /// with tween delays of 0, 0.05 and 0.1 s.
    /// </summary>
    private IEnumerator SpawnOpponentCardsInstantRoutine(int cardsCount)
    {
        // Hapus kelebihan kartu jika target lebih kecil dari saat ini
        for (var i = opponentTransform.childCount - 1; i >= cardsCount; i--)
            Destroy(opponentTransform.GetChild(i).gameObject);

        // Tambah kartu satu-satu dengan animasi fade+scale bergantian
        var stagger = 0.05f; // detik antar kartu
        var needToAdd = cardsCount - opponentTransform.childCount;

        for (var i = 0; i < needToAdd; i++)
        {
            // Each card starts at scale zero and alpha zero and grows and fades in over 0.5 s; a
            // CanvasGroup is added if the prefab has none.
            var card = Instantiate(cardOpponentPrefab, opponentTransform);
            var rt = card.GetComponent<RectTransform>();
            if (rt != null)
                rt.anchoredPosition = Vector2.zero;
            card.transform.localScale = Vector3.zero;
            var cg = card.GetComponent<CanvasGroup>();
            if (cg == null) cg = card.AddComponent<CanvasGroup>();
            cg.alpha = 0f;

            // Animasi
            card.transform.DOScale(1f, 0.5f).SetDelay(i * stagger).SetEase(Ease.OutBack);
            cg.DOFade(1f, 0.5f).SetDelay(i * stagger);

            // Renumbering and re-layout run after each added card, and the yield spreads the
            // instantiations over one frame each.
            StartCoroutine(UpdateCardIndexes());
            var uiHand = opponentTransform.GetComponent<UIOpponentHand>();
            if (uiHand != null)
                uiHand.ArrangeCardsInOpponentHand();
            yield return null;
        }
    }

    /// <summary>
    /// The local player's own plays land after 0.1 s and opponent plays after 0.4 s, giving an
    /// opponent card's flight time to reach the table.
    /// </summary>
    public void SpawnTableCard(string cardId)
    {
        var delay = Player.LocalPlayer.MyTurn ? 0.1f : 0.4f;
        StartCoroutine(SpawnTableCardWithDelay(cardId, delay));
    }

    private IEnumerator SpawnTableCardWithDelay(string cardId, float delay)
    {
        yield return new WaitForSeconds(delay);
        var cardData = GetCardById(cardId);
        // An id that is not in the loaded deck, or a deck that is not ready yet, spawns nothing
        // and plays no effects.
        if (cardData == null) yield break;
        var newCard = Instantiate(cardPrefab, tableHandTransform);
        var uiCard = newCard.GetComponent<UICard>();
        uiCard.SetCard(cardData);
        uiCard.tag = "CardOnTable";

        // A tilt between -3 and 3 degrees so stacked table cards look scattered.
        var randomRotation = Random.Range(-3f, 3f);
        uiCard.transform.localRotation = Quaternion.Euler(0, 0, randomRotation);

        var cardCanvas = uiCard.GetComponent<Canvas>();
        cardCanvas.overrideSorting = true;
        // Pre-increment: after a table clear resets the counter to 2, the next card gets order 3.
        cardCanvas.sortingOrder = ++currentMaxSortingOrder;

        // Recomputes the table layout spacing from the new child count; see AdjustCardsSpacing.
        AdjustCardsSpacing();

        // The card prefab must contain a child named vfxPlayCard with a PlayCardManager.
        newCard.transform.Find("vfxPlayCard").GetComponent<PlayCardManager>().PlayCardEffect();

        // Plays one effect set per ability, so a card with several damage abilities shakes and
        // explodes several times.
        foreach (var ability in cardData.abilities)
        {   
            if (ability.effect == AbilityEffect.Damage || ability.effect == AbilityEffect.DamageHp || ability.effect == AbilityEffect.DamageShield)
            {
                CanvasShake.Instance.StartCardShaker();
                // Opponent and Self are relative to whoever played the card: on the local turn
                // Opponent means the far side, otherwise the local side. These two branches use
                // the found object without a null check, so the named effect objects must exist in
                // the scene.
                if (ability.target == AbilityTarget.Opponent)
                {
                    string cardEffectTarget;
                    if (Player.LocalPlayer.MyTurn)
                        cardEffectTarget = "vfxExplosionOpponent";
                    else
                        cardEffectTarget = "vfxExplosionPlayer";
                    var explosion = GameObject.Find(cardEffectTarget);
                    var explosionManager = explosion.GetComponent<ExplosionEffectManager>();
                    explosionManager.PlayCardDamageEffect();
                }
                // BothPlayer fires the effect on both sides, each guarded with null-conditional
                // calls.
                if (ability.target == AbilityTarget.BothPlayer)
                {
                    var explosionOpponent = GameObject.Find("vfxExplosionOpponent");
                    var explosionManagerOpponent = explosionOpponent?.GetComponent<ExplosionEffectManager>();
                    explosionManagerOpponent?.PlayCardDamageEffect();
                    var explosionPlayer = GameObject.Find("vfxExplosionPlayer");
                    var explosionManagerPlayer = explosionPlayer?.GetComponent<ExplosionEffectManager>();
                    explosionManagerPlayer?.PlayCardDamageEffect();
                }
                if (ability.target == AbilityTarget.Self)
                {
                    string cardEffectTarget;
                    if (Player.LocalPlayer.MyTurn)
                        cardEffectTarget = "vfxExplosionPlayer";
                    else
                        cardEffectTarget = "vfxExplosionOpponent";
                    var explosion = GameObject.Find(cardEffectTarget);
                    var explosionManager = explosion.GetComponent<ExplosionEffectManager>();
                    explosionManager.PlayCardDamageEffect();
                }
            }
            // Heal and shield-heal only show effects for Self and BothPlayer targets; an Opponent
            // target plays nothing here.
            if (ability.effect == AbilityEffect.Heal || ability.effect == AbilityEffect.HealShield)
            {
                if (ability.target == AbilityTarget.Self)
                {
                    string cardEffectTarget;
                    if (Player.LocalPlayer.MyTurn)
                        cardEffectTarget = "vfxHealPlayer";
                    else
                        cardEffectTarget = "vfxHealOpponent";
                    var heal = GameObject.Find(cardEffectTarget);
                    var healManager = heal.GetComponent<HealEffectManager>();
                    healManager.PlayCardHealEffect();
                }
                if (ability.target == AbilityTarget.BothPlayer)
                {
                    var healPlayer = GameObject.Find("vfxHealPlayer");
                    var healManagerPlayer = healPlayer?.GetComponent<HealEffectManager>();
                    healManagerPlayer?.PlayCardHealEffect();
                    var healOpponent = GameObject.Find("vfxHealOpponent");
                    var healManagerOpponent = healOpponent?.GetComponent<HealEffectManager>();
                    healManagerOpponent?.PlayCardHealEffect();
                }
            }
        }
    }

    /// <summary>
    /// Ignores a missing hand transform, out-of-range indexes and children without a CardBack.
    /// </summary>
    public void AnimateOpponentCardPlay(int index)
    {
        if (opponentTransform == null) return;
        if (index < 0 || index >= opponentTransform.childCount) return;

        var card = opponentTransform.GetChild(index);
        if (card == null) return;
        if (card.GetComponent<CardBack>() == null) return;
        // Animasi kartu lawan terbang ke meja
        Vector3 opponentPlayPos = tableHandTransform.position;
        // Moves the card in world space to the table, then destroys it. The arrange call waits
        // 0.05 s and the renumbering 0.1 s, so both see the hierarchy after the destroy has taken
        // effect.
        card.DOMove(opponentPlayPos, TotalDuration).SetEase(Ease.OutQuad).OnComplete(() =>
        {
            Destroy(card.gameObject);
            StartCoroutine(ArrangeOpponentHandAfterDelay());
            StartCoroutine(UpdateCardIndexes());
        });
    }

    /// <summary>
    /// Waits until the opponent card at this index exists, plays its dissolve, then renumbers and
    /// re-lays-out the hand.
    /// </summary>
    public void RemoveOpponentCurrentCardDissolve(int indexCard)
    {
        StartCoroutine(SafeRemoveCardWhenReady(indexCard));
    }

    private IEnumerator SafeRemoveCardWhenReady(int indexCard)
    {
        // The card may still be on its way in from a spawn routine, so the index is polled each
        // frame for up to 1.5 s. If it never appears, the request is dropped silently with no
        // sound.
        float timeout = 1.5f;
        float elapsed = 0f;

        while (indexCard >= opponentTransform.childCount && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (indexCard >= opponentTransform.childCount)
        {
            yield break;
        }

        var card = opponentTransform.GetChild(indexCard);
        var cardBack = card.GetComponent<CardBack>();

        if (cardBack != null)
        {
            // Waits for the whole dissolve to finish before renumbering and rearranging.
            yield return StartCoroutine(cardBack.DissolveOpponentCardDiscard());
        }
        
        StartCoroutine(UpdateCardIndexes());
        // Lets the frame finish so hierarchy changes from the dissolve are applied before the hand
        // is arranged.
        yield return new WaitForEndOfFrame();

        PlayGameSound.Instance.GameEffect(SoundType.Discard);
        
        var uiHand = opponentTransform.GetComponent<UIOpponentHand>();
        if (uiHand != null)
            uiHand.ArrangeCardsInOpponentHand();
    }

    /// <summary>
    /// One discard sound, then each hand card rises 60 units and fades on its own coroutine, which
    /// destroys it and re-lays-out the hand when done.
    /// </summary>
    public void RemoveCardLocalAll()
    {
        PlayGameSound.Instance.GameEffect(SoundType.Discard);

        foreach (Transform card in handTransform)
            StartCoroutine(MoveAndFade(card, 60f, 0.4f, 1.0f));
    }

    /// <summary>
    /// Needs a direct child of this object named vfxClearTableCard carrying a
    /// ClearTableCardManager.
    /// </summary>
    public void RemoveCardOnTable()
    {
        var cleanTableCard = transform.Find("vfxClearTableCard");
        var cleanTableCardManager = cleanTableCard.GetComponent<ClearTableCardManager>();
        cleanTableCardManager.PlayClearCardEffect();

        foreach (Transform card in tableHandTransform) Destroy(card.gameObject);

        // Restarts table sorting at 2, so the next table card is drawn at 3.
        currentMaxSortingOrder = 2;
    }

    public void RemoveCardOpponentAllSpell()
    {
        foreach (Transform card in opponentTransform) 
        { 
            var cardBack = card.GetComponent<CardBack>();
            // The discard sound plays once for every child, including children without a CardBack.
            PlayGameSound.Instance.GameEffect(SoundType.Discard);
            if (cardBack != null)
            { 
                cardBack.StartDissolveCards(); // Mulai efek dissolve
            }
        }
    }

    /// <summary>
    /// Removes only the first hand card whose card id matches; further copies of the same id stay
    /// in the hand.
    /// </summary>
    public void PlacedLocalCardOnTable(string cardId)
    {
        foreach (Transform card in handTransform)
        {
            var uiCard = card.GetComponent<UICard>();
            if (uiCard != null && uiCard.card.id == cardId)
            {
                Destroy(card.gameObject);
                PlayGameSound.Instance.GameEffect(SoundType.Discard);
                RearrangeHand();
                return;
            }
        }
    }

    public void RemoveCardByIndex(int indexCard)
    {
        // Out-of-range indexes only log a warning and change nothing.
        if (indexCard < 0 || indexCard >= handTransform.childCount)
        {
            Debug.LogWarning($"[RemoveCardByIndex] Invalid index: {indexCard}");
            return;
        }

        var card = handTransform.GetChild(indexCard);

        if (card == null)
        {
            Debug.LogWarning($"[RemoveCardByIndex] Card at index {indexCard} not found.");
            return;
        }

        PlayGameSound.Instance.GameEffect(SoundType.Discard);

        Destroy(card.gameObject);
        RearrangeHand();
    }

    /// <summary>
    /// Moves the card upward while its alpha falls over fadeDuration, but the loop ends after
    /// moveDuration. With 0.4 s and 1.0 s the alpha is about 0.6 when the loop ends, and it is then
    /// set to 0 and the card destroyed. A card without a CanvasGroup is left untouched.
    /// </summary>
    private IEnumerator MoveAndFade(Transform cardTransform, float moveDistance, float moveDuration, float fadeDuration)
    {
        var startPosition = cardTransform.position;
        var moveTarget = startPosition + new Vector3(0, moveDistance, 0);
        var canvasGroup = cardTransform.GetComponent<CanvasGroup>();

        if (canvasGroup == null)
            yield break;

        var time = 0f;
        while (time < moveDuration)
        {
            time += Time.deltaTime;
            if (cardTransform != null)
            {
                // Turned off on every frame so a card that is leaving cannot be clicked or
                // dragged.
                canvasGroup.blocksRaycasts = false;
                cardTransform.position = Vector3.Lerp(startPosition, moveTarget, time / moveDuration);
                canvasGroup.alpha = Mathf.Lerp(1, 0, time / fadeDuration);
            }

            yield return null;
        }

        if (cardTransform != null)
        {
            canvasGroup.alpha = 0;
            Destroy(cardTransform.gameObject);
        }
        // Runs whether or not the card survived the loop, so each faded card triggers its own
        // delayed re-layout.
        RearrangeHand();
    }

    public void HighlightOpponentCard(int index)
    {
        if (opponentTransform == null) return;

        // All highlights are cleared first, so an invalid index leaves no card highlighted.
        ResetHighlight();

        if (index < 0 || index >= opponentTransform.childCount) return;

        var card = opponentTransform.GetChild(index);
        var cardBack = card.GetComponent<CardBack>();
        if (cardBack != null) cardBack.Highlight(true);
    }

    private IEnumerator GetDataWithDelay()
    {
        // Waits one second before asking the server to sync through the local player.
        yield return new WaitForSeconds(1);
        Player.LocalPlayer.CmdStartSyncAllData();
    }

    /// <summary>
    /// Spawns the card under this object at the deck's position and raises its canvas to sorting
    /// order 100 so it flies above everything. On arrival it is reparented into the hand at
    /// anchored zero, registered with the hand as its original parent, laid out, and returned to
    /// normal sorting. The tag goes from Fly to InHand when it lands.
    /// </summary>
    private IEnumerator FlyCardToHand(Card cardData, Transform endPosition, float duration, float startDelay)
    {
        yield return new WaitForSeconds(startDelay);
    
        var newCard = Instantiate(cardPrefab, transform);
        newCard.transform.position = deckTransform.position;
        var uiCard = newCard.GetComponent<UICard>();
        uiCard.SetCard(cardData);
        uiCard.tag = "Fly";

        var cardCanvas = uiCard.GetComponentInParent<Canvas>();
        cardCanvas.overrideSorting = true;
        cardCanvas.sortingOrder = 100;

        // FLY ANIMATION
        newCard.transform.DOMove(endPosition.position, duration).SetEase(Ease.InOutQuad).OnComplete(() =>
        {
            // Passing false keeps local values, so the world position from the flight is dropped
            // and the anchored zero set next places the card before the hand lays it out.
            newCard.transform.SetParent(endPosition, false);
            newCard.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
            uiCard.SetOriginalParent(endPosition);

            var uiHand = endPosition.GetComponent<UIPlayerHand>();
            if (uiHand != null)
                uiHand.ArrangeCardsInHand();

            cardCanvas.overrideSorting = false;
            newCard.tag = "InHand";
            PlayGameSound.Instance.GameEffect(SoundType.DelayOne);
        });
    }

    /// <summary>
    /// Puts the cards directly into the hand with a scale-and-fade pop, 0.05 s apart, with no deck
    /// flight.
    /// </summary>
    public void SpawnPlayerCardsInstant(List<string> cardListId)
    {
        StartCoroutine(SpawnCardsWithFade(cardListId));
    }

    private IEnumerator SpawnCardsWithFade(List<string> cardListId)
    {
        foreach (var cardId in cardListId)
        {
            var cardData = GetCardById(cardId);
            var newCard = Instantiate(cardPrefab, handTransform);
            var uiCard = newCard.GetComponent<UICard>();
            uiCard.SetCard(cardData);
            uiCard.tag = "InHand";

            var rt = newCard.GetComponent<RectTransform>();
            rt.anchoredPosition = Vector3.zero;
            newCard.transform.localScale = Vector3.zero;
            var cg = newCard.GetComponent<CanvasGroup>();
            if (cg == null) cg = newCard.AddComponent<CanvasGroup>();
            cg.alpha = 0f;

            // Append and Join make the scale-up and the fade run together over the same 0.5 s.
            var seq = DOTween.Sequence();
            seq.Append(newCard.transform.DOScale(1f, 0.5f).SetEase(Ease.OutBack));
            seq.Join(cg.DOFade(1f, 0.5f));

            // Arrange cards
            var uiHand = handTransform.GetComponent<UIPlayerHand>();
            if (uiHand != null)
                uiHand.ArrangeCardsInHand();

            // Tunggu delay sebelum spawn kartu berikutnya (opsional)
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// Moves the card by hand each frame, reading both positions on every frame, so it follows the
    /// deck and hand if they move. The card is a child of the opponent hand from its first frame,
    /// so it already counts in childCount during the flight. The loop stops without setting the
    /// final position; the reparent and the zeroed anchored position below place it.
    /// </summary>
    private IEnumerator FlyCardToOpponentHand(Transform endPosition, float duration, float startDelay)
    {
        yield return new WaitForSeconds(startDelay);
        var newCard = Instantiate(cardOpponentPrefab, opponentTransform);
        newCard.transform.position = deckTransform.position;

        var time = 0f;
        while (time < duration)
        {
            newCard.transform.position = Vector3.Lerp(deckTransform.position, endPosition.position, time / duration);
            time += Time.deltaTime;
            yield return null;
        }

        newCard.transform.SetParent(endPosition, false);
        newCard.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

        // Update index kartu dulu agar efek/aksi kartu pakai index yang benul
        StartCoroutine(UpdateCardIndexes());

        // Lalu arrange hand setelah efek siap
        var uiHand = endPosition.GetComponent<UIOpponentHand>();
        if (uiHand != null)
            uiHand.ArrangeCardsInOpponentHand();
        PlayGameSound.Instance.GameEffect(SoundType.DelayOne);
    }

    /// <summary>
    /// Both delayed arrange helpers let destroyed cards leave the hierarchy before the hand is laid
    /// out: 0.1 s for the local hand, 0.05 s for the opponent hand.
    /// </summary>
    private IEnumerator ArrangeHandAfterDelay()
    {
        yield return new WaitForSeconds(.1f);
        var uiHand = handTransform.GetComponent<UIPlayerHand>();
        if (uiHand != null) uiHand.ArrangeCardsInHand();
    }

    private IEnumerator ArrangeOpponentHandAfterDelay()
    {
        yield return new WaitForSeconds(.05f);
        var uiHand = opponentTransform.GetComponent<UIOpponentHand>();
        if (uiHand != null) uiHand.ArrangeCardsInOpponentHand();
    }

    /// <summary>
    /// After 0.1 s, destroyed cards are gone, so each remaining CardBack gets its sibling position
    /// as its index; other code sends these indexes to the server.
    /// </summary>
    private IEnumerator UpdateCardIndexes()
    {
        yield return new WaitForSeconds(0.1f);
        var totalCards = opponentTransform.childCount;
    
        for (var i = 0; i < totalCards; i++)
        {
            var card = opponentTransform.GetChild(i);
            var cardBack = card.GetComponent<CardBack>();
    
            if (cardBack == null)
                continue;
    
            cardBack.SetCardIndex(i);
        }
    }

    /// <summary>
    /// Only one emoji receiver is shown per anchor: old ones are removed, a new one is centered and
    /// shown, the device vibrates, and the receiver destroys itself after 5 s.
    /// </summary>
    public void SpawnSmilePlayerReceiver(int index)
    {
        if (smileReceiverPrefab == null)
            return;

        // Falls back to this object's transform when no anchor is assigned.
        Transform parent = smileReceiverPlayerAnchor != null ? smileReceiverPlayerAnchor : this.transform;

        // Walks backwards so the child indexes still to be checked are not shifted by the
        // removals.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            if (child != null && child.GetComponent<SmileReceiver>() != null)
            {
                Object.Destroy(child.gameObject);
            }
        }

        var newReceiver = Object.Instantiate(smileReceiverPrefab, parent, false);
        if (newReceiver.TryGetComponent<RectTransform>(out var rectTransform))
        {
            rectTransform.anchoredPosition = Vector2.zero;
        }

        var receiverScript = newReceiver.GetComponent<SmileReceiver>();
        if (receiverScript != null)
        {
            receiverScript.SetSmile(index);
        }
        
        HapticManager.Play(HapticStrength.Medium);

        Object.Destroy(newReceiver, 5f);
    }

    /// <summary>
    /// Same as SpawnSmilePlayerReceiver except the receiver goes to the opponent anchor.
    /// </summary>
    public void SpawnSmileOpponentReceiver(int index)
    {
        if (smileReceiverPrefab == null)
            return;

        Transform parent = smileReceiverOpponentAnchor != null ? smileReceiverOpponentAnchor : this.transform;

        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            if (child != null && child.GetComponent<SmileReceiver>() != null)
            {
                Object.Destroy(child.gameObject);
            }
        }

        var newReceiver = Object.Instantiate(smileReceiverPrefab, parent, false);
        if (newReceiver.TryGetComponent<RectTransform>(out var rectTransform))
        {
            rectTransform.anchoredPosition = Vector2.zero;
        }

        var receiverScript = newReceiver.GetComponent<SmileReceiver>();
        if (receiverScript != null)
        {
            receiverScript.SetSmile(index);
        }
        
        HapticManager.Play(HapticStrength.Medium);

        Object.Destroy(newReceiver, 5f);
    }

    /// <summary>
    /// Shows the level-up popup and vibrates. It does nothing without a prefab, and it skips the
    /// vibration and setup when the spawned object has no AchievementPopupUI.
    /// </summary>
    public void AchievementLevelUp(string achievementName, int newLevel)
    {
        if (!achievementPopupPrefab)
        {
            return;
        }

        // Uses achievementPopupParent, or this object's transform when that field is null.
        var achievementPopup = Instantiate(achievementPopupPrefab, achievementPopupParent ?? transform).GetComponent<AchievementPopupUI>();
        if (achievementPopup == null)
        {
            return;
        }
        HapticManager.Play(HapticStrength.Long);
        achievementPopup.Setup(achievementName, newLevel);
    }

    /// <summary>
    /// Aktifkan fase seleksi kartu lawan untuk discard.
    /// </summary>
    public void BeginDiscardSelection(int amountToSelect)
    {
        // Starts a new selection: the previous picks are cleared and the opponent cards start
        // pulsing.
        maxSelectableCards = amountToSelect;
        selectedOpponentCardIndexes.Clear();
        isSelectingForDiscard = true;
        SetupDiscardPanel(true);
    }

    /// <summary>
    /// Confirm seleksi: matikan mode highlight & panel, kirim index ke server.
    /// </summary>
    public void ConfirmDiscardSelection()
    {
        isSelectingForDiscard = false;
        SetupDiscardPanel(false);
        // ToArray copies the picks, so clearing the list next does not affect the array sent to
        // the server.
        Player.LocalPlayer.CmdDissolveMultipleCards(selectedOpponentCardIndexes.ToArray());
        selectedOpponentCardIndexes.Clear();
    }

    public bool IsSelectingDiscardPhase() => isSelectingForDiscard;
    public bool IsCardSelected(int index) => selectedOpponentCardIndexes.Contains(index);

    /// <summary>
    /// Adds without checking the limit or duplicates; callers are expected to check
    /// CanSelectMoreCards and IsCardSelected first. With a limit of 2, the first pick shows the
    /// localized title followed by ": 1".
    /// </summary>
    public void SelectCard(int index)
    {
        selectedOpponentCardIndexes.Add(index);
        var cardsLeftToSelect = maxSelectableCards - selectedOpponentCardIndexes.Count;
        discardValue.text = LocalizationManager.Instance.GetLocalizedValue("game-discard-title") + ": " + cardsLeftToSelect;
    }

    public void DeselectCard(int index)
    {
        // List.Remove drops only the first matching entry, and removing an index that was not
        // picked changes nothing.
        selectedOpponentCardIndexes.Remove(index);
        var cardsLeftToSelect = maxSelectableCards - selectedOpponentCardIndexes.Count;
        discardValue.text = LocalizationManager.Instance.GetLocalizedValue("game-discard-title") + ": " + cardsLeftToSelect;
    }

    public bool CanSelectMoreCards() => selectedOpponentCardIndexes.Count < maxSelectableCards;

    /// <summary>
    /// True only at exactly the limit, so zero picks count as complete when zero were requested.
    /// </summary>
    public bool IsSelectionComplete() => selectedOpponentCardIndexes.Count == maxSelectableCards;

    /// <summary>
    /// Finds the first deck entry with a non-null card whose id matches. It returns null when the
    /// deck service is not ready or nothing matches.
    /// </summary>
    private Card GetCardById(string cardId)
    {
        if (!DeckService.IsReady()) return null;

        var matchedCard = DeckService.Deck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId);
        if (matchedCard != null) return matchedCard.card;
        return null;
    }

    // -------- Utility/UI --------
    readonly List<DG.Tweening.Tweener> _pulsing = new();

    /// <summary>
    /// True starts an endless yoyo scale between the current scale and 1.1 on every opponent card
    /// and keeps the tweens in _pulsing. False kills them and resets each card to scale 1, because
    /// a killed tween leaves the card at whatever scale it had reached, then ends each card back's
    /// selection phase. The panel's visibility follows the flag.
    /// </summary>
    public void SetupDiscardPanel(bool status)
    {
        if (status)
        {
            foreach (Transform card in opponentTransform)
            {
                if (card == null) continue;
                var tween = card.DOScale(new Vector3(1.1f, 1.1f, 1.1f), 0.5f)
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetEase(Ease.InOutQuad);
                _pulsing.Add(tween);
            }
        }
        else
        {
            // Stop & bersihkan semua tween
            foreach (var t in _pulsing.ToList())
            {
                // The loop runs over a ToList copy because removing from _pulsing while
                // enumerating it directly would throw.
                if (t != null) t.Kill();      // atau t.Complete() jika mau finish ke akhir
                _pulsing.Remove(t);
            }

            // Kembalikan skala ke normal
            foreach (Transform card in opponentTransform)
            {
                if (card == null) continue;

                // Set ke normal supaya tidak mentok 1.1
                card.localScale = Vector3.one;

                var cardBack = card.GetComponent<CardBack>();
                if (cardBack == null) continue;

                StartCoroutine(cardBack.EndSelectionPhase());
            }
        }

        discardPanel.SetActive(status);
    }

    /// <summary>
    /// A value of zero also re-lays-out the opponent hand after a short delay.
    /// </summary>
    public void SetupDiscardValueText(string valueText, int value)
    {
        discardValue.text = valueText;
        if (value == 0)
            StartCoroutine(ArrangeOpponentHandAfterDelay());
    }

    public void UpdateDeckCount(int cardCount)
    {
        deckCount.text = cardCount.ToString();
    }

    public void UpdateSpectatorCount(int spCount)
    {
        // The counter is hidden at zero, and the spectator sound plays on every update with a
        // positive count.
        var isSpectator = spCount > 0;
        spectatorCountObject.gameObject.SetActive(isSpectator);
        spectatorCount.text = spCount.ToString();
        if (isSpectator)
            PlayGameSound.Instance.GameEffect(SoundType.Spectator);
    }
    
    /// <summary>
    /// Examples: 950 gives "950", 1500 gives "1.5K", 2,345,678 gives "2.3M".
    /// </summary>
    private static string FormatBet(int bet)
    {
        if (bet < 1000) return bet.ToString(); // 0–999 → apa adanya

        if (bet < 1_000_000)
            return (bet / 1000.0).ToString("0.#") + "K"; // 1K – 999K

        return (bet / 1_000_000.0).ToString("0.#") + "M"; // 1M+ 
    }

    /// <summary>
    /// The shown bet is the adjusted value, and the bet object is hidden when it is zero or less.
    /// </summary>
    public void UpdateBet(int bet)
    {
        var adjusted = AdjustedBet(bet);

        if (betObject) betObject.SetActive(adjusted > 0);
        if (betText)   betText.text = adjusted > 0 ? FormatBet(adjusted) : string.Empty;
    }
    
    /// <summary>
    /// Multiplies by 1.8 and rounds: 100 gives 180, and 5 gives 9.
    /// </summary>
    private int AdjustedBet(int original) => Mathf.RoundToInt(original * 2f * 0.9f);

    public void ResetHighlight()
    {
        if (opponentTransform == null) return;

        foreach (Transform card in opponentTransform)
        {
            var cardBack = card.GetComponent<CardBack>();
            if (cardBack != null) cardBack.Highlight(false);
        }
    }

    private void RearrangeHand()
    {
        StartCoroutine(ArrangeHandAfterDelay());
    }

    /// <summary>
    /// Tightens the table row as more cards are played. For example, 8 cards give 10 - (6 * 10) =
    /// -50, so the cards overlap.
    /// </summary>
    private void AdjustCardsSpacing()
    {
        var cardCount = tableHandTransform.childCount;
        var layoutGroup = tableHandTransform.GetComponent<HorizontalLayoutGroup>();

        // Table layouts without a HorizontalLayoutGroup keep their spacing as it is.
        if (layoutGroup == null)
            return;

        // 1 kartu, 2 kartu
        if (cardCount <= 2)
        {
            // Up to two cards sit 10 units apart.
            layoutGroup.spacing = 10;
        }
        // 3 - 15 kartu, mulai menekan
        else if (cardCount <= 15)
        {
            // 0 (3 kartu) ... -120 (15 kartu)
            layoutGroup.spacing = 10 - ((cardCount-2)*10);
        }
        // 16 - 20 kartu, makin rapat
        else if (cardCount <= 20)
        {
            // From 16 cards on, spacing changes in fixed steps: -130 up to 20 cards, -140 up to
            // 24, and -150 above that.
            layoutGroup.spacing = -130;
        }
        else if (cardCount <= 24)
        {
            layoutGroup.spacing = -140;
        }
        else
        {
            // untuk lebih dari 24 kartu tetep ditekan
            layoutGroup.spacing = -150;
        }
    }
}
