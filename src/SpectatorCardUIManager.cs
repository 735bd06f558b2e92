/*
 * Drives the spectator's view of a card match. It keeps one scene-wide instance, asks the server
 * for a full sync one second after Start, and then reacts to public calls by growing or trimming
 * both hands, moving played cards to the table, dissolving discards, and updating the deck,
 * spectator and bet labels. Hand changes run as coroutines: a count change waits a second, then
 * card backs fly in from the deck one after another. Each arrival re-indexes the hand's children
 * and asks the hand layout to rearrange. Table cards take rising canvas sorting orders from
 * currentMaxSortingOrder, which RemoveCardOnTable resets to 2.
 */
using System.Collections;
using System.Linq;
using DG.Tweening;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class SpectatorCardUIManager : MonoBehaviour
{
    public static SpectatorCardUIManager Instance { get; private set; }
    /// <summary>
    /// The first instance claims Instance and a later duplicate destroys its GameObject. Destroy is
    /// deferred, so the duplicate still runs the bet-panel hide below.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }

        // The bet panel starts hidden and only UpdateBet with a positive adjusted amount shows it.
        if (betObject)
        {
            betObject.SetActive(false);
        }
    }

    [SerializeField] private TextMeshProUGUI deckCount;
    [SerializeField] private GameObject deckCountObject;
    [SerializeField] private TextMeshProUGUI spectatorCount;
    [SerializeField] private GameObject spectatorCountObject;
    [SerializeField] private GameObject cardPlayerPrefab;
    [SerializeField] private GameObject cardOpponentPrefab;
    [SerializeField] private GameObject cardPrefab;
    [SerializeField] private GameObject smileReceiverPrefab;
    [SerializeField] private RectTransform playerSpawnAnchor;
    [SerializeField] private RectTransform opponentSpawnAnchor;
    [SerializeField] private GameObject betObject;
    [SerializeField] private TextMeshProUGUI betText;
    /// <summary>
    /// Each new table card takes the next value, so later cards draw above earlier ones.
    /// </summary>
    public int currentMaxSortingOrder = 2;
    public Transform opponentTransform;
    public Transform tableHandTransform;
    public Transform handTransform;
    public Transform deckTransform;
    /// <summary>
    /// Used both for the deck-to-hand flight and for the tween that moves a played card to the
    /// table.
    /// </summary>
    private const float TotalDuration = 0.3f;
    /// <summary>
    /// Flights are staggered by the card's absolute hand index, not by its order in the batch.
    /// </summary>
    private const float DelayBetweenCards = 0.2f;
    /// <summary>
    /// Hold the pending count-change coroutine of each side, so a newer count can cancel an older
    /// one.
    /// </summary>
    private Coroutine delayOpponentCard;
    private Coroutine delayPlayerCard;
    /// <summary>
    /// Only LeaveSpectatorMatch sets this and nothing in the class clears it, so any later leave
    /// request from this component is ignored.
    /// </summary>
    private bool isProcessing = false;

    private void Start()
    {
        StartCoroutine(GetDataWithDelay());
    }

    private void OnDestroy()
    {
        // Clearing the static lets an instance in a later scene take its place.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Stopping the old coroutine only cancels a request that is still in its one-second wait.
    /// Flights that request has already launched are separate coroutines and keep running.
    /// </summary>
    public void SpawnOpponentCard(int cardsCount)
    {
        if (delayOpponentCard != null)
        {
            StopCoroutine(delayOpponentCard);
            delayOpponentCard = null;
        }
        delayOpponentCard = StartCoroutine(DelaySpawnOpponentCard(cardsCount));
    }

    public void SpawnPlayerCard(int cardsCount)
    {
        if (delayPlayerCard != null)
        {
            StopCoroutine(delayPlayerCard);
            delayPlayerCard = null;
        }
        delayPlayerCard = StartCoroutine(DelaySpawnPlayerCard(cardsCount));
    }

    public void SpawnTableCard(string cardId)
    {
        StartCoroutine(SpawnTableCardWithDelay(cardId, 0.4f));
    }

    /// <summary>
    /// Waits 0.4 seconds, then builds the table card with a random tilt of up to 3 degrees either
    /// way and the next sorting order. It respaces the row, plays the play-card effect, and then
    /// plays visual effects for each of the card's abilities.
    /// </summary>
    private IEnumerator SpawnTableCardWithDelay(string cardId, float delay)
    {
        yield return new WaitForSeconds(delay);
        // Returns null when DeckService is not ready or no deck entry matches the id: no table card then.
        var card = GetCardById(cardId);
        if (card == null) yield break;
        var newCard = Instantiate(cardPrefab, tableHandTransform);
        var view = newCard.GetComponent<SpectatorCard>();
        view.SetCard(card);
        view.tag = "CardOnTable";
        var randomRotation = Random.Range(-3f, 3f);
        view.transform.localRotation = Quaternion.Euler(0, 0, randomRotation);
        var canvas = view.GetComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = ++currentMaxSortingOrder;
        AdjustCardsSpacing();
        newCard.transform.Find("vfxPlayCard").GetComponent<PlayCardManager>().PlayCardEffect();

        // Only damage and heal effects get visuals. Any other ability effect falls through the
        // switch with nothing shown.
        foreach (var ability in card.abilities)
        {
            switch (ability.effect)
            {
                case AbilityEffect.Damage:
                case AbilityEffect.DamageHp:
                case AbilityEffect.DamageShield:
                    CanvasShake.Instance.StartCardShaker();
                    // Opponent and Self are mapped against LocalPlayer.playerTurn. For example, a
                    // turn value of 1 with target Opponent picks vfxExplosionOpponent, and any
                    // other turn value picks vfxExplosionPlayer. Self is the mirror of this.
                    if (ability.target == AbilityTarget.Opponent)
                    {
                        GameObject directDamage = GameObject.Find(Player.LocalPlayer.playerTurn == 1 ? "vfxExplosionOpponent" : "vfxExplosionPlayer");
                        directDamage.GetComponent<ExplosionEffectManager>().PlayCardDamageEffect();
                    }
                    if (ability.target == AbilityTarget.BothPlayer)
                    {
                        GameObject.Find("vfxExplosionOpponent")?.GetComponent<ExplosionEffectManager>()?.PlayCardDamageEffect();
                        GameObject.Find("vfxExplosionPlayer")?.GetComponent<ExplosionEffectManager>()?.PlayCardDamageEffect();
                    }
                    if (ability.target == AbilityTarget.Self)
                    {
                        GameObject directDamage = GameObject.Find(Player.LocalPlayer.playerTurn == 1 ? "vfxExplosionPlayer" : "vfxExplosionOpponent");
                        directDamage.GetComponent<ExplosionEffectManager>().PlayCardDamageEffect();
                    }
                    break;
                // Heals only show visuals for Self and BothPlayer targets. A heal aimed at
                // Opponent plays no effect.
                case AbilityEffect.Heal:
                case AbilityEffect.HealShield:
                    if (ability.target == AbilityTarget.Self)
                    {
                        GameObject healPlayer = GameObject.Find(Player.LocalPlayer.playerTurn == 1 ? "vfxHealPlayer" : "vfxHealOpponent");
                        healPlayer.GetComponent<HealEffectManager>().PlayCardHealEffect();
                    }
                    if (ability.target == AbilityTarget.BothPlayer)
                    {
                        GameObject.Find("vfxHealPlayer")?.GetComponent<HealEffectManager>()?.PlayCardHealEffect();
                        GameObject.Find("vfxHealOpponent")?.GetComponent<HealEffectManager>()?.PlayCardHealEffect();
                    }
                    break;
            }
        }
    }
    
    public void RemoveOpponentCurrentCardDissolve(int indexCard)
    {
        StartCoroutine(SafeRemoveCardOpponentWhenReady(indexCard));
    }

    /// <summary>
    /// The card at indexCard may still be flying in, so this polls each frame for up to 1.5 seconds
    /// until the hand has that many children. For example, index 3 needs a fourth child. If the
    /// child never appears, it gives up silently.
    /// </summary>
    private IEnumerator SafeRemoveCardOpponentWhenReady(int indexCard)
    {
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
        var card = opponentTransform.GetChild(indexCard).GetComponent<CardBack>();
        if (card != null)
        {
            // Waits for the dissolve to finish before re-indexing and rearranging, so the indexes
            // are rebuilt after the card's visual removal.
            yield return StartCoroutine(card.DissolveOpponentCardDiscard());
        }
        // Re-indexing runs on its own with a 0.1-second delay. The sound and the layout pass
        // follow after the end of the current frame.
        StartCoroutine(UpdateOpponentCardIndexes());
        yield return new WaitForEndOfFrame();
        PlayGameSound.Instance.GameEffect(SoundType.Discard);
        var parentHand = opponentTransform.GetComponent<UIOpponentHand>();
        if (parentHand != null)
        {
            parentHand.ArrangeCardsInOpponentHand();
        }
    }
    
    public void RemovePlayerCurrentCardDissolve(int indexCard)
    {
        StartCoroutine(SafeRemoveCardPlayerWhenReady(indexCard));
    }

    /// <summary>
    /// The player-hand counterpart of the opponent removal, using handTransform and UIPlayerHand
    /// with the same 1.5-second wait.
    /// </summary>
    private IEnumerator SafeRemoveCardPlayerWhenReady(int indexCard)
    {
        float timeout = 1.5f;
        float elapsed = 0f;
        while (indexCard >= handTransform.childCount && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (indexCard >= handTransform.childCount)
        {
            yield break;
        }
        var card = handTransform.GetChild(indexCard).GetComponent<CardBack>();
        if (card != null)
        {
            yield return StartCoroutine(card.DissolveOpponentCardDiscard());
        }
        StartCoroutine(UpdatePlayerCardIndexes());
        yield return new WaitForEndOfFrame();
        PlayGameSound.Instance.GameEffect(SoundType.Discard);
        var parentHand = handTransform.GetComponent<UIPlayerHand>();
        if (parentHand != null)
        {
            parentHand.ArrangeCardsInHand();
        }
    }

    /// <summary>
    /// Any invalid index or missing component makes this a silent no-op. Otherwise the card back is
    /// tweened to the table's world position over 0.3 seconds and then destroyed. The face-up table
    /// card comes separately from SpawnTableCard.
    /// </summary>
    public void AnimateOpponentCardPlay(int index)
    {
        if (opponentTransform == null)
        {
            return;
        }
        if (index < 0 || index >= opponentTransform.childCount)
        {
            return;
        }
        var card = opponentTransform.GetChild(index);
        if (card == null)
        {
            return;
        }
        CardBack cardBack = card.GetComponent<CardBack>();
        if (cardBack == null)
        {
            return;
        }
        Vector3 opponentPlayPos = tableHandTransform.position;
        card.DOMove(opponentPlayPos, TotalDuration).SetEase(Ease.OutQuad).OnComplete(() =>
        {
            Destroy(card.gameObject);
            // The arrange pass (0.05 seconds) and the re-index pass (0.1 seconds) both run after a
            // short delay.
            StartCoroutine(ArrangeOpponentHandAfterDelay());
            StartCoroutine(UpdateOpponentCardIndexes());
        });
    }

    /// <summary>
    /// Same flow as AnimateOpponentCardPlay, but the hand rearranges after 0.1 seconds instead of
    /// 0.05.
    /// </summary>
    public void AnimatePlayerCardPlay(int index)
    {
        if (handTransform == null)
        {
            return;
        }
        if (index < 0 || index >= handTransform.childCount)
        {
            return;
        }
        var card = handTransform.GetChild(index);
        if (card == null)
        {
            return;
        }
        CardBack cardBack = card.GetComponent<CardBack>();
        if (cardBack == null)
        {
            return;
        }
        Vector3 playerPlayPos = tableHandTransform.position;
        card.DOMove(playerPlayPos,  TotalDuration).SetEase(Ease.OutQuad).OnComplete(() =>
        {
            Destroy(card.gameObject);
            StartCoroutine(ArrangeHandAfterDelay());
            StartCoroutine(UpdatePlayerCardIndexes());
        });
    }

    public void RemoveCardOnTable()
    {
        // Transform.Find with a plain name searches only direct children of this object.
        transform.Find("vfxClearTableCard").GetComponent<ClearTableCardManager>().PlayClearCardEffect();
        // Destroy takes effect at the end of the frame, so this loop still visits every child.
        foreach (Transform child in tableHandTransform)
        {
            Destroy(child.gameObject);
        }
        currentMaxSortingOrder = 2;
    }

    /// <summary>
    /// The discard sound plays once per child, even for children without a CardBack.
    /// </summary>
    public void RemoveCardPlayerAllSpell()
    {
        foreach (Transform card in handTransform)
        {
            var cardBack = card.GetComponent<CardBack>();
            PlayGameSound.Instance.GameEffect(SoundType.Discard);
            if (cardBack != null)
            {
                cardBack.StartDissolveCards();
            }
        }
    }
    
    public void RemoveCardOpponentAllSpell()
    {
        foreach (Transform card in opponentTransform)
        {
            var cardBack = card.GetComponent<CardBack>();
            PlayGameSound.Instance.GameEffect(SoundType.Discard);
            if (cardBack != null)
            {
                cardBack.StartDissolveCards();
            }
        }
    }

    public void SpawnSmileReceiver(int index, bool player)
    {
        if (smileReceiverPrefab == null)
        {
            return;
        }
        // Uses the chosen side's anchor, or this object's transform when that anchor isn't
        // assigned.
        Transform spawnAnchor = player ? (playerSpawnAnchor != null ? playerSpawnAnchor : transform) : (opponentSpawnAnchor != null ? opponentSpawnAnchor : transform);
        // Removes earlier receivers under the anchor, so a new smile replaces the old one instead
        // of stacking.
        for (int i = spawnAnchor.childCount - 1; i >= 0; i--)
        {
            Transform child = spawnAnchor.GetChild(i);
            if (child != null && child.GetComponent<SmileReceiver>() != null)
            {
                Destroy(child.gameObject);
            }
        }
        var instance = Instantiate(smileReceiverPrefab, spawnAnchor, false);
        if (instance.TryGetComponent<RectTransform>(out var rt))
        {
            rt.anchoredPosition = Vector2.zero;
        }
        var sr = instance.GetComponent<SmileReceiver>();
        if (sr != null)
        {
            sr.SetSmile(index);
        }
        HapticManager.Play(HapticStrength.Medium);
        // The receiver removes itself after 5 seconds if no newer smile replaced it first.
        Destroy(instance, 5f);
    }

    private IEnumerator GetDataWithDelay()
    {
        yield return new WaitForSeconds(1f);
        // A Mirror command, so the sync request runs on the server for the local player's
        // connection.
        Player.LocalPlayer.CmdStartSpectatorSyncAllData();
    }

    /// <summary>
    /// Reads the child count once, destroys children above the target and flies in the missing
    /// ones. For example, 5 children with target 3 destroys indexes 4 and 3. With target 7, it
    /// launches flights for indexes 5 and 6 after 1.0 and 1.2 seconds.
    /// </summary>
    private IEnumerator DelaySpawnOpponentCard(int cardsCount)
    {
        yield return new WaitForSeconds(1f);
        var childCount = opponentTransform.childCount;
        for (var i = childCount - 1; i >= cardsCount; i--)
        {
            Destroy(opponentTransform.GetChild(i).gameObject);
        }
        
        for (int i = childCount ; i < cardsCount; i++)
        {
            StartCoroutine(FlyCardToOpponentHand(opponentTransform, TotalDuration, i * DelayBetweenCards));
        }
    }

    private IEnumerator DelaySpawnPlayerCard(int cardsCount)
    {
        yield return new WaitForSeconds(1f);
        var childCount = handTransform.childCount;
        for (var i = childCount - 1; i >= cardsCount; i--)
        {
            Destroy(handTransform.GetChild(i).gameObject);
        }
        
        for (int i = childCount ; i < cardsCount; i++)
        {
            StartCoroutine(FlyCardToPlayerHand(handTransform, TotalDuration, i * DelayBetweenCards));
        }
    }

    /// <summary>
    /// The card is parented to the hand at once and then moved in world space each frame from the
    /// deck toward the hand anchor. The last frame stops short of t = 1, so the anchoredPosition
    /// reset and the layout pass set its final place.
    /// </summary>
    private IEnumerator FlyCardToOpponentHand(Transform endPosition, float duration, float startDelay)
    {
        yield return new WaitForSeconds(startDelay);
        var newCard = Instantiate(cardOpponentPrefab, opponentTransform);
        newCard.transform.position = deckTransform.position;
        var time = 0f;
        while (time < duration)
        {
            newCard.transform.position = Vector3.Lerp(deckTransform.position, endPosition.position, (time / duration));
            time += Time.deltaTime;
            yield return null;
        }
        newCard.transform.SetParent(endPosition, false);
        newCard.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
        StartCoroutine(UpdateOpponentCardIndexes());
        var parentHand = endPosition.GetComponent<UIOpponentHand>();
        if (parentHand != null)
        {
            parentHand.ArrangeCardsInOpponentHand();
        }

        PlayGameSound.Instance.GameEffect(SoundType.DelayOne);
    }

    /// <summary>
    /// The player-side counterpart of FlyCardToOpponentHand, using cardPlayerPrefab and
    /// UIPlayerHand.
    /// </summary>
    private IEnumerator FlyCardToPlayerHand(Transform endPosition, float duration, float startDelay)
    {
        yield return new WaitForSeconds(startDelay);
        var newCard = Instantiate(cardPlayerPrefab, handTransform);
        newCard.transform.position = deckTransform.position;
        float time = 0f;
        while (time < duration)
        {
            newCard.transform.position = Vector3.Lerp(deckTransform.position, endPosition.position, (time / duration));
            time += Time.deltaTime;
            yield return null;
        }
        newCard.transform.SetParent(endPosition, false);
        newCard.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
        StartCoroutine(UpdatePlayerCardIndexes());
        var parentHand = endPosition.GetComponent<UIPlayerHand>();
        if (parentHand != null)
        {
            parentHand.ArrangeCardsInHand();
        }
        PlayGameSound.Instance.GameEffect(SoundType.DelayOne);
    }

    private IEnumerator ArrangeHandAfterDelay()
    {
        yield return new WaitForSeconds(0.1f);
        var parentHandUI = handTransform.GetComponent<UIPlayerHand>();
        if (parentHandUI != null)
        {
            parentHandUI.ArrangeCardsInHand();
        }
    }

    private IEnumerator ArrangeOpponentHandAfterDelay()
    {
        yield return new WaitForSeconds(0.05f);
        var parentHandUI = opponentTransform.GetComponent<UIOpponentHand>();
        if (parentHandUI != null)
        {
            parentHandUI.ArrangeCardsInOpponentHand();
        }
    }

    /// <summary>
    /// Writes each child's sibling position into its CardBack, so later index-based removal and
    /// play calls line up with the visible order. Children without a CardBack are skipped but still
    /// use up an index.
    /// </summary>
    private IEnumerator UpdateOpponentCardIndexes()
    {
        yield return new WaitForSeconds(0.1f);
        var handCount = opponentTransform.childCount;
        for (int i = 0; i < handCount; i++)
        {
            var cardView = opponentTransform.GetChild(i).GetComponent<CardBack>();
            if (cardView == null) continue;
            cardView.SetCardIndex(i);
        }
    }

    private IEnumerator UpdatePlayerCardIndexes()
    {
        yield return new WaitForSeconds(0.1f);
        var handCount = handTransform.childCount;
        for (int i = 0; i < handCount; i++)
        {
            var cardView = handTransform.GetChild(i).GetComponent<CardBack>();
            if (cardView == null) continue;
            cardView.SetCardIndex(i);
        }
    }

    /// <summary>
    /// Returns the first deck entry whose card id matches, so a repeated id always resolves to its
    /// earliest entry.
    /// </summary>
    private Card GetCardById(string cardId)
    {
        if (!DeckService.IsReady()) return null;
        return DeckService.Deck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId)?.card;
    }

    public void UpdateDeckCount(int cardCount)
    {
        deckCount.text = cardCount.ToString();
    }

    /// <summary>
    /// A count of zero or less leaves the label and its visibility as they were.
    /// </summary>
    public void UpdateSpectatorCount(int spCount)
    {
        if (spCount <= 0)
        {
            return;
        }
        spectatorCountObject.gameObject.SetActive(true);
        spectatorCount.text = spCount.ToString();
        PlayGameSound.Instance.GameEffect(SoundType.Spectator);
    }

    /// <summary>
    /// A bet of 1000 becomes 1800 and shows as "1.8K". A bet whose adjusted value is zero or less
    /// hides the panel and clears the text.
    /// </summary>
    public void UpdateBet(int bet)
    {
        var adjusted = AdjustedBet(bet);

        if (betObject)
        {
            betObject.SetActive(adjusted > 0);
        }

        if (betText)
        {
            betText.text = adjusted > 0 ? FormatBet(adjusted) : string.Empty;
        }
    }
    
    /// <summary>
    /// Equals the original times 1.8, rounded to the nearest integer. For example, 500 gives 900
    /// and 3 gives 5 (from 5.4).
    /// </summary>
    private int AdjustedBet(int original)
    {
        return Mathf.RoundToInt(original * 2f * 0.9f);
    }

    public void LeaveSpectatorMatch()
    {
        if (isProcessing)
        {
            return;
        }
        isProcessing = true;
        Player.LocalPlayer?.CmdLeaveSpectatorMatch();
    }
    
    /// <summary>
    /// The count already includes the card just instantiated. Spacing is 10 up to two cards and
    /// then drops by 10 per card: 3 cards give 0 and 15 cards give -120. After that it is -130
    /// through 20 cards, -140 through 24 cards, and -150 beyond.
    /// </summary>
    private void AdjustCardsSpacing()
    {
        var tableHandCount = tableHandTransform.childCount;
        var layoutGroup = tableHandTransform.GetComponent<HorizontalLayoutGroup>();
        if (layoutGroup == null)
        {
            return;
        }
        if (tableHandCount <= 2)
        {
            layoutGroup.spacing = 10;
        }
        else if (tableHandCount <= 15)
        {
            layoutGroup.spacing = 10 - (tableHandCount - 2) * 10;
        }
        else if (tableHandCount <= 20)
        {
            layoutGroup.spacing = -130;
        }
        else if (tableHandCount <= 24)
        {
            layoutGroup.spacing = -140;
        }
        else
        {
            layoutGroup.spacing = -150;
        }
    }

    /// <summary>
    /// Shows at most one decimal digit. For example, 1_500_000 gives "1.5M", 2_000 gives "2K", and
    /// 999 stays "999".
    /// </summary>
    private static string FormatBet(int bet)
    {
        return bet >= 1_000_000 ? (bet / 1_000_000.0).ToString("0.#") + "M" :
            bet >= 1_000 ? (bet / 1_000.0).ToString("0.#") + "K" :
            bet.ToString();
    }
}
