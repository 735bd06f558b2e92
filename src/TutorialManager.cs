/*
 * Runs a scripted card-game tutorial as a fixed array of fifteen step methods. Each step sets a
 * localized text key and may move the panel, highlight an object, spawn a pointer animation or
 * toggle the Next button. NextStep increments currentStep and runs the new step between a
 * one-second fade-out and fade-in of the panel. After the last step, a victory panel appears and a
 * completion flag is saved. Some steps hide Next and instead wait for a timer or a card action:
 * NextTimerStep, DestroyHandCard and PlayCardMana call NextStep themselves. Mana, opponent health
 * and shield are local counters mirrored into text fields, and card data comes from DeckService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TutorialManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later instances leave it alone, and it is cleared only
    /// when that instance is destroyed.
    /// </summary>
    public static TutorialManager Instance { get; private set; }

    public GameObject fader;
    public TMP_Text tutorialText;
    public Button nextButton;
    public TMP_Text buttonText;
    /// <summary>
    /// Index into _tutorialSteps of the step being shown; it starts at 0 and only grows.
    /// </summary>
    public int currentStep = 0;
    private Action[] _tutorialSteps;
    public CanvasGroup tutorialCanvasGroup;
    public GameObject[] highlightObjects;
    /// <summary>
    /// Card id the current step expects the player to play, e.g. "bison" from Step8; each later
    /// step that sets it replaces the previous id.
    /// </summary>
    public string canPlayCard = "";
    public string canDestroyCard = "";
    public GameObject choosePanel;
    public GameObject[] animationSpots;
    public GameObject[] tutorialPoints;
    public TMP_Text redPlayerMana;
    public TMP_Text greenPlayerMana;
    public TMP_Text bluePlayerMana;
    public int localPlayerRedMana;
    public int localPlayerGreenMana;
    public int localPlayerBlueMana;
    public TMP_Text HealthOpponentText;
    public TMP_Text ShieldOpponentText;
    public int healthOpponent;
    public int shieldOpponent;
    public GameObject OpponentWorkingShiled;
    public GameObject OpponentBrokenShiled;
    public GameObject cardPrefab;
    public GameObject cardOpponentPrefab;
    public GameObject animationPrefab;
    private GameObject _currentAnimationInstance;
    public Transform opponentTransform;
    public Transform tableHandTransform;
    public Transform handTransform;
    public Transform deckTransform;
    /// <summary>
    /// Cards fly for 0.3 s each, staggered by 0.2 s: the fifth card (i = 4) leaves after 0.8 s and
    /// lands at 1.1 s.
    /// </summary>
    private const float DelayBetweenCards = 0.2f;
    private const float TotalDuration = 0.3f;
    private CustomLocalizedText _customTutorialTextComponent;
    /// <summary>
    /// Static, so it is shared across instances and outlives the scene; it blocks NextStep while a
    /// transition is pending, and Awake resets it.
    /// </summary>
    private static bool _isProcessing = false;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }

        // Starting pools are 2 each; the text fields are not refreshed until Step7's first
        // UpdateMana call.
        localPlayerRedMana = 2;
        localPlayerGreenMana = 2;
        localPlayerBlueMana = 2;

        _isProcessing = false;

        // Step text changes go only through this component; if it is absent, SetTutorialStep does
        // nothing.
        _customTutorialTextComponent = tutorialText.GetComponent<CustomLocalizedText>();
    }

    private void Start()
    {
        // Array order defines step numbers, so NextTimerStep's check for 3 and the index-based
        // points, highlights and animations depend on it.
        _tutorialSteps = new Action[]
        {
            Step0, Step1, Step2, Step3, Step4,
            Step5, Step6, Step7, Step8, Step9,
            Step10, Step11, Step12, Step13, Step14
        };
        currentStep = 0;
        // Step0 runs at once without a fade-out, then the panel fades in over one second.
        StartCoroutine(InitialFade());
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void NextStep()
    {
        // Calls arriving while a transition is fading out are dropped; Steps 1 to 14 clear the
        // flag as their first action, once they actually run.
        if (_isProcessing)
        {
            return;
        }

        _isProcessing = true;

        currentStep++;

        // From Step14 (index 14), the next call makes currentStep 15, equal to the array length,
        // so the tutorial ends. _isProcessing stays true afterwards, so any later call returns at
        // once.
        if (currentStep >= _tutorialSteps.Length)
        {
            EndTutorial();
            return;
        }

        ExecuteStep();
    }

    public void NextTimerStep()
    {
        // Acts only while step 3 is shown; that step hides Next, so this external call is what
        // moves the tutorial past it.
        if (currentStep == 3)
        {
            PlayGameSound.Instance.GameEffect(SoundType.Turn);
            NextStep();
        }
    }

    private void ExecuteStep()
    {
        StartCoroutine(FadeOutAndIn());
    }

    private IEnumerator InitialFade()
    {
        _tutorialSteps[currentStep]?.Invoke();
        yield return StartCoroutine(FadeCanvasGroup(tutorialCanvasGroup, 0f, 1f, 1f));
    }

    private IEnumerator FadeOutAndIn()
    {
        // The step method runs only once the panel is fully transparent, so its text and position
        // changes happen out of sight.
        yield return StartCoroutine(FadeCanvasGroup(tutorialCanvasGroup, 1f, 0f, 1f));

        _tutorialSteps[currentStep]?.Invoke();

        yield return StartCoroutine(FadeCanvasGroup(tutorialCanvasGroup, 0f, 1f, 1f));
    }

    private IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float startAlpha, float endAlpha, float duration)
    {
        var elapsed = 0f;

        // Mathf.Lerp clamps t to [0, 1], so a frame where elapsed overshoots still gives endAlpha;
        // the assignment after the loop pins the final value exactly.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, elapsed / duration);
            yield return null;
        }

        canvasGroup.alpha = endAlpha;
    }

    /// <summary>
    /// Returns quietly for a missing or empty points array, an out-of-range index, a null point or
    /// a point without a RectTransform.
    /// </summary>
    private void MoveTutorialCanvasToPoint(int index)
    {
        if (tutorialPoints == null || tutorialPoints.Length == 0)
        {
            return;
        }

        if (index < 0 || index >= tutorialPoints.Length)
        {
            return;
        }

        var targetPoint = tutorialPoints[index];
        if (targetPoint == null)
        {
            return;
        }

        var rectTransform = tutorialCanvasGroup.GetComponent<RectTransform>();
        var targetRect = targetPoint.GetComponent<RectTransform>();
        if (rectTransform == null || targetRect == null)
        {
            return;
        }

        // Copies anchoredPosition as-is; the value is relative to the point's own parent and
        // anchors, not converted through world space.
        rectTransform.anchoredPosition = targetRect.anchoredPosition;
    }

    private void EndTutorial()
    {
        fader.SetActive(false);
        nextButton.gameObject.SetActive(false);
        // Step 15 has no entry in the step array; its text is shown only here.
        SetTutorialStep("tutorials.step15");

        if (_currentAnimationInstance != null)
        {
            Destroy(_currentAnimationInstance);
        }

        // The outcome panel is found by the scene object name "GameCanvas" on each call.
        GameObject.Find("GameCanvas").GetComponent<GameOutcomePanel>().ShowMatchResult("Victory");

        // Stores 1 under this key and saves it, so completion persists across restarts.
        PlayerPrefs.SetInt("localTrainingCompleted", 1);
        PlayerPrefs.Save();
    }
    
    #region Steps

    private void Step0()
    {
        SetTutorialStep("tutorials.step0");
    }

    private void Step1()
    {
        _isProcessing = false;

        // The button label switches to the "next" key only from step 1 on.
        var customButtonTextComponent = buttonText.GetComponent<CustomLocalizedText>();
        if (customButtonTextComponent != null)
        {
            customButtonTextComponent.SetLocalizationKey("tutorials.button-next");
        }

        SetTutorialStep("tutorials.step1");
        // Steps 1 to 4 use the same index for the highlight, the panel point and the animation
        // spot.
        HighlightObject(0);
        MoveTutorialCanvasToPoint(0);
        StartObjectAnimation(0);
    }

    private void Step2()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step2");
        HighlightObject(1);
        MoveTutorialCanvasToPoint(1);
        StartObjectAnimation(1);
    }

    private void Step3()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step3");
        // With Next hidden, this step is left through NextTimerStep.
        nextButton.gameObject.SetActive(false);
        HighlightObject(2);
        MoveTutorialCanvasToPoint(2);
        StartObjectAnimation(2);

        // transform.Find searches direct children only, so VFXActionEffect must be an immediate
        // child of this object.
        var vfxParent = transform.Find("VFXActionEffect");
        if (vfxParent != null)
        {
            var particleSystems = vfxParent.GetComponentsInChildren<ParticleSystem>();
            foreach (var ps in particleSystems)
            {
                ps.Play();
            }
        }
    }

    private void Step4()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step4");
        nextButton.gameObject.SetActive(true);
        HighlightObject(3);
        MoveTutorialCanvasToPoint(3);
        StartObjectAnimation(3);

        var vfxParent = transform.Find("VFXActionEffect");
        if (vfxParent != null)
        {
            var particleSystems = vfxParent.GetComponentsInChildren<ParticleSystem>();
            foreach (var ps in particleSystems)
            {
                // Stops emission and removes the live particles started in Step3.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.Clear();
            }
        }
    }

    private void Step5()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step5");
    }

    private void Step6()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step6");
        MoveTutorialCanvasToPoint(4);
        if (_currentAnimationInstance != null)
        {
            // Removes the pointer animation left from Step4 without spawning a new one.
            Destroy(_currentAnimationInstance);
        }
    }

    private void Step7()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step7");

        // Ids looked up in DeckService; cards fly in list order, first id first.
        var cardList = new List<string> { "spell_book", "forest_arrow", "essence", "lost_magic", "bison" };

        localPlayerRedMana = 3;
        localPlayerGreenMana = 3;
        localPlayerBlueMana = 3;
        UpdateMana();

        MoveTutorialCanvasToPoint(5);
        SpawnPlayerCard(cardList);
        // Brings the opponent's hand to exactly 5 cards, trimming or adding as needed.
        SpawnOpponentCard(5);
    }

    private void Step8()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step8");
        // Next stays hidden until bison is played; PlayCardMana shows it again.
        nextButton.gameObject.SetActive(false);
        StartObjectAnimation(4);

        MoveTutorialCanvasToPoint(6);
        canPlayCard = "bison";
    }

    private void Step9()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step9");
        nextButton.gameObject.SetActive(true);
    }

    private void Step10()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step10");
        nextButton.gameObject.SetActive(false);
        StartObjectAnimation(5);
        // The step waits for a discard: DestroyHandCard calls NextStep when the removed card is
        // lost_magic.
        canDestroyCard = "lost_magic";
    }

    private void Step11()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step11");
        nextButton.gameObject.SetActive(false);
        // Playing essence makes PlayCardMana set red to 1 and open choosePanel.
        canPlayCard = "essence";
    }

    private void Step12()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step12");
        MoveTutorialCanvasToPoint(7);
        nextButton.gameObject.SetActive(true);

        // Only red changes; green and blue keep what earlier plays left them.
        localPlayerRedMana = 5;
        UpdateMana();
    }

    private void Step13()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step13");
        nextButton.gameObject.SetActive(true);
    }

    private void Step14()
    {
        _isProcessing = false;

        SetTutorialStep("tutorials.step14");
        nextButton.gameObject.SetActive(false);

        // Playing spell_book zeroes the opponent and calls NextStep, which from step 14 ends the
        // tutorial.
        canPlayCard = "spell_book";
    }

    #endregion

    private void HighlightObject(int index)
    {
        if (index < 0 || index >= highlightObjects.Length)
        {
            return;
        }

        var rendererComponent = highlightObjects[index].GetComponent<Renderer>();
        if (rendererComponent != null)
        {
            // Sorting order 5 is never lowered in this class, so objects highlighted in earlier
            // steps stay raised.
            rendererComponent.sortingOrder = 5;
        }
    }

    private void StartObjectAnimation(int index)
    {
        if (index < 0 || index >= animationSpots.Length)
        {
            return;
        }

        // At most one pointer animation exists at a time; spawning a new one destroys the previous
        // one.
        if (_currentAnimationInstance != null)
        {
            Destroy(_currentAnimationInstance);
        }

        var spot = animationSpots[index];
        _currentAnimationInstance = Instantiate(animationPrefab, spot.transform);
    }

    private void SpawnPlayerCard(List<string> cardListId)
    {
        for (var i = 0; i < cardListId.Count; i++)
        {
            var cardData = GetCardById(cardListId[i]);
            // Delays are i * 0.2 s, so five cards start at 0, 0.2, 0.4, 0.6 and 0.8 s.
            StartCoroutine(FlyCardToHand(cardData, handTransform, TotalDuration, i * DelayBetweenCards));
        }
    }

    private void SpawnOpponentCard(int cardsCount)
    {
        StartCoroutine(DelaySpawnOpponentCard(cardsCount));
    }

    private void SpawnTableCard(string cardId)
    {
        var cardData = GetCardById(cardId);
        var instantiatedCard = Instantiate(cardPrefab, tableHandTransform);

        var uiCard = instantiatedCard.GetComponent<UICardTutorial>();
        uiCard.SetCard(cardData);
        // The tag marks this card as lying on the table, as opposed to "Fly" or "InHand" in
        // FlyCardToHand.
        uiCard.tag = "CardOnTable";

        // Small random tilt between -3 and 3 degrees so table cards don't line up exactly.
        var randomRotation = UnityEngine.Random.Range(-3f, 3f);
        uiCard.transform.localRotation = Quaternion.Euler(0f, 0f, randomRotation);
        uiCard.GetComponent<Canvas>().overrideSorting = true;

        // Runs after Instantiate, so childCount already includes the new card.
        AdjustCardsSpacing();

        instantiatedCard.transform.Find("vfxPlayCard").GetComponent<PlayCardManager>().PlayCardEffect();

        // The canvas shakes once per damaging ability. For Self, the player's explosion plays when
        // it is the local player's turn, otherwise the opponent's.
        foreach (var ability in cardData.abilities)
        {
            if (ability.effect == AbilityEffect.Damage || ability.effect == AbilityEffect.DamageHp || ability.effect == AbilityEffect.DamageShield)
            {
                CanvasShake.Instance.StartCardShaker();
                if (ability.target == AbilityTarget.Opponent)
                {
                    GameObject.Find("vfxExplosionOpponent").GetComponent<ExplosionEffectManager>().PlayCardDamageEffect();
                }

                if (ability.target == AbilityTarget.BothPlayer)
                {
                    GameObject.Find("vfxExplosionOpponent").GetComponent<ExplosionEffectManager>().PlayCardDamageEffect();
                    GameObject.Find("vfxExplosionPlayer").GetComponent<ExplosionEffectManager>().PlayCardDamageEffect();
                }

                if (ability.target == AbilityTarget.Self)
                {
                    GameObject.Find(Player.LocalPlayer.MyTurn ? "vfxExplosionPlayer" : "vfxExplosionOpponent").GetComponent<ExplosionEffectManager>().PlayCardDamageEffect();
                }
            }

            // Only Self and BothPlayer targets trigger a heal effect here.
            if (ability.effect == AbilityEffect.Heal || ability.effect == AbilityEffect.HealShield)
            {
                if (ability.target == AbilityTarget.Self)
                {
                    GameObject.Find("vfxHealPlayer").GetComponent<HealEffectManager>().PlayCardHealEffect();
                }

                if (ability.target == AbilityTarget.BothPlayer)
                {
                    GameObject.Find("vfxHealPlayer").GetComponent<HealEffectManager>().PlayCardHealEffect();
                    GameObject.Find("vfxHealOpponent").GetComponent<HealEffectManager>().PlayCardHealEffect();
                }
            }
        }
    }

    private IEnumerator FlyCardToHand(Card cardData, Transform endPosition, float duration, float startDelay)
    {
        yield return new WaitForSeconds(startDelay);

        // Starts at the deck under this object and draws at sorting order 100 while in flight.
        var newCard = Instantiate(cardPrefab, transform);
        newCard.transform.position = deckTransform.position;

        var uiCard = newCard.GetComponent<UICardTutorial>();
        uiCard.SetCard(cardData);
        uiCard.tag = "Fly";

        var cardCanvas = uiCard.GetComponentInParent<Canvas>();
        cardCanvas.overrideSorting = true;
        cardCanvas.sortingOrder = 100;

        // On arrival, the card is reparented with worldPositionStays false and zeroed so the hand
        // layout places it. The sorting override is then dropped and the tag goes from "Fly" to
        // "InHand".
        newCard.transform.DOMove(endPosition.position, duration).SetEase(Ease.InOutQuad).OnComplete(() =>
        {
            newCard.transform.SetParent(endPosition, false);
            newCard.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;
            uiCard.SetOriginalParent(endPosition);

            var uiPlayerHand = endPosition.GetComponent<UIPlayerHand>();
            if (uiPlayerHand != null)
            {
                uiPlayerHand.ArrangeCardsInHand();
            }

            cardCanvas.overrideSorting = false;
            uiCard.tag = "InHand";
            PlayGameSound.Instance.GameEffect(SoundType.DelayOne);
        });
    }

    private IEnumerator DelaySpawnOpponentCard(int cardsCount)
    {
        yield return new WaitForSeconds(0.1f);

        // Trims from the end, then fills up. With 2 existing cards and a target of 5, indices 2, 3
        // and 4 spawn after 0.4, 0.6 and 0.8 s, because delays use the absolute index.
        var currentChildCount = opponentTransform.childCount;
        for (var i = currentChildCount - 1; i >= cardsCount; i--)
        {
            Destroy(opponentTransform.GetChild(i).gameObject);
        }

        for (var i = currentChildCount; i < cardsCount; i++)
        {
            StartCoroutine(FlyCardToOpponentHand(opponentTransform, TotalDuration, i * DelayBetweenCards));
        }
    }

    private IEnumerator FlyCardToOpponentHand(Transform endPosition, float duration, float startDelay)
    {
        yield return new WaitForSeconds(startDelay);

        // The card is parented to opponentTransform from the start, so childCount reads include it
        // even mid-flight.
        var newCard = Instantiate(cardOpponentPrefab, opponentTransform);
        newCard.transform.position = deckTransform.position;

        var time = 0f;
        // Position is set before time advances, so the last frame may stop short; the SetParent
        // and zeroing below settle the final spot.
        while (time < duration)
        {
            newCard.transform.position = Vector3.Lerp(deckTransform.position, endPosition.position, time / duration);
            time += Time.deltaTime;
            yield return null;
        }

        newCard.transform.SetParent(endPosition, false);
        newCard.GetComponent<RectTransform>().anchoredPosition = Vector3.zero;

        var uiOpponentHand = endPosition.GetComponent<UIOpponentHand>();
        if (uiOpponentHand != null)
        {
            uiOpponentHand.ArrangeCardsInOpponentHand();
        }

        PlayGameSound.Instance.GameEffect(SoundType.DelayOne);
    }

    public void DestroyHandCard(Card cardToDelete)
    {
        foreach (Transform child in handTransform)
        {
            var uiCard = child.GetComponent<UICardTutorial>();
            // Only the first card with a matching id is removed.
            if (uiCard != null && uiCard.card.id == cardToDelete.id)
            {
                Destroy(child.gameObject);
                // Destroy takes effect at end of frame, so the hand is rearranged after a 0.1 s
                // delay, once the card has left it.
                RearrangeHand();

                // Advances step 10 on discard; PlayCardOnTable also routes through here, so
                // playing lost_magic advances as well.
                if (cardToDelete.id == "lost_magic")
                {
                    PlayGameSound.Instance.GameEffect(SoundType.Discard);
                    NextStep();
                }

                if (_currentAnimationInstance != null)
                {
                    Destroy(_currentAnimationInstance);
                }

                break;
            }
        }
    }

    public void PlayCardOnTable(Card card)
    {
        // Order: the hand card is removed, then mana is paid (which may call NextStep), then the
        // table copy is spawned from DeckService data.
        DestroyHandCard(card);
        PlayCardMana(card);
        SpawnTableCard(card.id);

        PlayGameSound.Instance.SoundById(card.id);
    }

    private Card GetCardById(string cardId)
    {
        if (!DeckService.IsReady())
        {
            return null;
        }

        // Returns null when the deck isn't ready or no entry has this id; the first matching entry
        // wins.
        var cardSprite = DeckService.Deck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId);
        return cardSprite?.card;
    }

    private void SetTutorialStep(string localizationKey)
    {
        if (_customTutorialTextComponent != null)
        {
            _customTutorialTextComponent.SetLocalizationKey(localizationKey);
        }
    }

    #region Mana & Opponent

    private void UpdateMana()
    {
        redPlayerMana.text = localPlayerRedMana.ToString();
        greenPlayerMana.text = localPlayerGreenMana.ToString();
        bluePlayerMana.text = localPlayerBlueMana.ToString();

        // Raised after every mana text refresh.
        OnManaUpdated?.Invoke();
    }

    public event Action OnManaUpdated;

    private void UpdateOpponentHealth()
    {
        HealthOpponentText.text = healthOpponent.ToString();
        ShieldOpponentText.text = shieldOpponent.ToString();
    }

    private void AdjustCardsSpacing()
    {
        var cardCount = tableHandTransform.childCount;

        var layoutGroup = tableHandTransform.GetComponent<HorizontalLayoutGroup>();
        if (layoutGroup == null)
        {
            return;
        }

        if (cardCount <= 2)
        {
            layoutGroup.spacing = 10;
        }
        else if (cardCount <= 15)
        {
            // From 3 to 15 cards, spacing drops 10 per card: 3 → 0, 5 → -20, 15 → -120. After that
            // it is -130 up to 20 cards, -140 up to 24 and -150 beyond.
            layoutGroup.spacing = 10 - (cardCount - 2) * 10;
        }
        else if (cardCount <= 20)
        {
            layoutGroup.spacing = -130;
        }
        else if (cardCount <= 24)
        {
            layoutGroup.spacing = -140;
        }
        else
        {
            layoutGroup.spacing = -150;
        }
    }

    public bool CanPayMana(Card card)
    {
        if (card == null)
        {
            return false;
        }

        // Each colour pays from its own pool against card.coast; any other type can never be paid.
        switch (card.type)
        {
            case CardType.Red:
                return localPlayerRedMana >= card.coast;
            case CardType.Green:
                return localPlayerGreenMana >= card.coast;
            case CardType.Blue:
                return localPlayerBlueMana >= card.coast;
            default:
                return false;
        }
    }

    private void PlayCardMana(Card card)
    {
        if (card == null)
        {
            return;
        }

        switch (card.type)
        {
            case CardType.Red:
                localPlayerRedMana -= card.coast;
                break;
            case CardType.Green:
                localPlayerGreenMana -= card.coast;
                break;
            case CardType.Blue:
                localPlayerBlueMana -= card.coast;
                break;
        }

        // Some card ids have scripted outcomes. Bison shows Next and sets the opponent to 3 health
        // and 1 shield. Essence overwrites red with 1 after the subtraction and opens choosePanel.
        if (card.id == "bison")
        {
            nextButton.gameObject.SetActive(true);
            healthOpponent = 3;
            shieldOpponent = 1;
        }
        else if (card.id == "essence")
        {
            localPlayerRedMana = 1;
            choosePanel.gameObject.SetActive(true);
        }
        else if (card.id == "spell_book")
        {
            healthOpponent = 0;
            shieldOpponent = 0;

            OpponentWorkingShiled.gameObject.SetActive(false);
            OpponentBrokenShiled.gameObject.SetActive(true);
            // At step 14, NextStep ends the tutorial synchronously, before the health and mana
            // refresh below. At earlier steps, the step change waits for the fade-out, so the
            // refresh runs first.
            NextStep();
        }

        UpdateOpponentHealth();
        UpdateMana();
    }

    #endregion

    private void RearrangeHand()
    {
        StartCoroutine(ArrangeHandAfterDelay());
    }

    private IEnumerator ArrangeHandAfterDelay()
    {
        yield return new WaitForSeconds(0.1f);

        var uiPlayerHand = handTransform.GetComponent<UIPlayerHand>();
        if (uiPlayerHand != null)
        {
            uiPlayerHand.ArrangeCardsInHand();
        }
    }
}
