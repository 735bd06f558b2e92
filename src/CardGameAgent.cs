/*
 * Drives one card-game player as an ML-Agents agent. A match manager binds it through
 * InitializeAgent and then pushes fresh player and opponent state through UpdatePlayerAgentData.
 * StartDecisionDelay waits a random 1 to 2.5 seconds and requests a decision if it is still the
 * agent's turn. Each decision reads a 51-value observation vector and is narrowed by the action
 * mask. OnActionReceived then applies it through the manager's calls and shapes rewards. Two
 * pending-choice flags, one for a mana pick and one for an opponent discard, are shared by
 * observation, masking and action handling, so one turn can span several decisions. OnMatchEnded
 * adds the final rewards and closes the episode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using UnityEngine;

public class CardGameAgent : Agent
{
    /// <summary>
    /// Card catalogue used by GetCardById to turn hand ids into Card data. When it or its card list
    /// is null, every lookup returns null, so hand cards observe as zeros and count as unplayable.
    /// </summary>
    [SerializeField] private DeckServerAsset serverDeck;

    private MatchManager _matchManager;
    private PlayerData _agentPlayerData;
    private PlayerData _agentOpponentData;

    /// <summary>
    /// Set after playing a card with a SelectChoise ability. While it is true the mask leaves only
    /// main action 3 open, and OnActionReceived handles nothing else until it is cleared.
    /// </summary>
    private bool _isWaitingForManaChoice = false;
    /// <summary>
    /// Set after playing a card with a DiscardCard ability. While it is true only main action 4
    /// stays open. It is cleared once IncomeCardValue is zero, the opponent hand is empty, the turn
    /// ends or a new episode begins.
    /// </summary>
    private bool _isWaitingForDiscardChoice = false;
    /// <summary>
    /// Number of per-card observation slots and the upper bound the mask trims on action branches 1
    /// and 3.
    /// </summary>
    private const int MAX_HAND_SIZE = 10;

    public List<string> playerHand = new List<string>();

    [SerializeField] private bool trainingMode = false;
    /// <summary>
    /// Guards StartDecisionDelay so only one delayed request runs at a time; the coroutine's
    /// finally block clears it.
    /// </summary>
    private bool _isWaitingForDecision = false;
    private Coroutine _currentDecisionRoutine;
    /// <summary>
    /// Counts decisions handled while a game is in progress, not turns. It feeds the short-turn
    /// bonus and the end-of-match reward and is reset only in OnMatchEnded.
    /// </summary>
    private int _turnCount = 0;
    /// <summary>
    /// True when the inspector flag forces it or the Academy is connected to an external trainer;
    /// it gates only the end-of-match rewards.
    /// </summary>
    private bool IsTraining => trainingMode || (Academy.Instance != null && Academy.Instance.IsCommunicatorOn);
    public void SetTrainingMode(bool v)
    {
        trainingMode = v;
    }
    public void SetTeam(int id)
    {
        // Requires a BehaviorParameters component on the same object; the team id lets self-play
        // tell the two sides apart.
        GetComponent<Unity.MLAgents.Policies.BehaviorParameters>().TeamId = id;
    }

    #region UnityCallbacks

    protected override void Awake()
    {
        // Keeps this agent and its references alive across scene loads.
        DontDestroyOnLoad(gameObject);
    }

    #endregion

    #region MainFunctions

    public void InitializeAgent(MatchManager manager, PlayerData playerData)
    {
        _matchManager = manager;
        _agentPlayerData = playerData;
        // Back-reference so the match side can reach this agent through its player data.
        _agentPlayerData.Agent = this;
    }

    public void UpdatePlayerAgentData(PlayerData playerData, PlayerData opponentData)
    {
        _agentPlayerData = playerData;
        _agentOpponentData = opponentData;
        playerHand.Clear();
        // ToList builds a new list, so later changes to playerData.HandCard do not show in
        // playerHand.
        playerHand = playerData.HandCard.ToList();
        // a turn that ended on the server's timer leaves no choice pending: stop waiting for it
        _isWaitingForManaChoice &= !string.IsNullOrEmpty(playerData.IncomeCard);
        // Same rule for the discard choice: a remaining discard count of zero means no opponent
        // card is still owed.
        _isWaitingForDiscardChoice &= playerData.IncomeCardValue > 0;
    }

    public void StartDecisionDelay()
    {
        // A pending delay wins: a second call during the wait is ignored rather than restarting
        // the timer.
        if (_isWaitingForDecision) return;

        if (_currentDecisionRoutine != null)
        {
            StopCoroutine(_currentDecisionRoutine);
            _currentDecisionRoutine = null;
        }

        _currentDecisionRoutine = StartCoroutine(WaitAndRequestDecisionSafe());
    }

    public void ResolveStone()
    {
        if (_matchManager != null && _matchManager.stoneInProgress)
        {
            // Requested at once, without the random delay; while stoneInProgress holds,
            // OnActionReceived reads only branch 2 as the mana choice.
            RequestDecision();
        }
    }

    private IEnumerator WaitAndRequestDecisionSafe()
    {
        _isWaitingForDecision = true;

        // Random.Range on floats includes both ends, so the wait lasts from 1 to 2.5 seconds.
        float delay = UnityEngine.Random.Range(1.0f, 2.5f);

        try
        {
            yield return new WaitForSeconds(delay);

            // Skips the request if the object was deactivated during the wait.
            if (!gameObject.activeInHierarchy) yield break;

            // Re-checked after the wait because the game may have ended or the turn passed
            // meanwhile.
            if (_matchManager.gameInProgress && _agentPlayerData.Turn)
            {
                RequestDecision();
            }
        }
        finally
        {
            // Runs on normal completion and on yield break, clearing the guard so the next
            // StartDecisionDelay can start a new wait.
            _isWaitingForDecision = false;
            _currentDecisionRoutine = null;
        }
    }

    public override void OnEpisodeBegin()
    {
        // Drops a delayed request from the previous episode so it cannot act on the new one.
        if (_currentDecisionRoutine != null)
        {
            StopCoroutine(_currentDecisionRoutine);
            _currentDecisionRoutine = null;
        }

        // Pending-choice state starts cleared each episode; _turnCount is not reset here but in
        // OnMatchEnded.
        _isWaitingForManaChoice = false;
        _isWaitingForDiscardChoice = false;
        _isWaitingForDecision = false;
    }

    void OnDestroy()
    {
        // Stops the pending delay so it does not run past the agent's destruction.
        if (_currentDecisionRoutine != null)
        {
            StopCoroutine(_currentDecisionRoutine);
            _currentDecisionRoutine = null;
        }
    }
    /// <summary>
    /// Every value is zeroed when no game is running or that side's data is missing, so the vector
    /// keeps 51 entries in every state. Health and shield are divided by 100, and mana and income
    /// by 10. For example, 7 red mana observes as 0.7.
    /// </summary>
    public override void CollectObservations(VectorSensor sensor)
    {
        bool gameInProgress = _matchManager != null &&
                              _matchManager.gameInProgress;

        bool stoneInProgress = _matchManager != null &&
                               _matchManager.stoneInProgress;
        PlayerData me = _agentPlayerData;
        PlayerData opp = _agentOpponentData;

        //  Qué fase está (1)
        sensor.AddObservation(gameInProgress && me != null && me.Turn ? 1f : 0f);

        // Recursos de ambos jugadores (16)
        sensor.AddObservation(gameInProgress && me != null ? me.Health / 100f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.Shield / 100f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.RedMana / 10f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.GreenMana / 10f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.BlueMana / 10f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.RedIncome / 10f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.GreenIncome / 10f : 0f);
        sensor.AddObservation(gameInProgress && me != null ? me.BlueIncome / 10f : 0f);

        sensor.AddObservation(gameInProgress && opp != null ? opp.Health / 100f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.Shield / 100f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.RedMana / 10f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.GreenMana / 10f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.BlueMana / 10f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.RedIncome / 10f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.GreenIncome / 10f : 0f);
        sensor.AddObservation(gameInProgress && opp != null ? opp.BlueIncome / 10f : 0f);

        // Tamaño de mano (2)
        int handAvailable = gameInProgress && me != null ? me.HandCard.Count : 0;
        int oppHandAvailable = gameInProgress && opp != null ? opp.HandCard.Count : 0;

        sensor.AddObservation(Mathf.Clamp01(handAvailable / 10f));
        sensor.AddObservation(Mathf.Clamp01(oppHandAvailable / 10f));

        // Ten fixed slots of three values each: cost divided by 10, the type's enum value divided
        // by 3, and the end-turn flag. Cards past the tenth are not observed, and an empty slot or
        // unknown card fills with zeros.
        for (int i = 0; i < MAX_HAND_SIZE; i++)
        {
            if (gameInProgress && me != null && i < me.HandCard.Count)
            {
                Card card = GetCardById(me.HandCard[i]);

                if (card != null)
                {
                    sensor.AddObservation(card.coast / 10f);
                    sensor.AddObservation((int)card.type / 3f);
                    sensor.AddObservation(CardEndsTurnAndDiscardsHand(card) ? 1f : 0f);
                    // Skips the zero padding below for a card that was found.
                    continue;
                }
            }

            // Si no existe la carta (mano incompleta o episodio terminado)
            sensor.AddObservation(0f);
            sensor.AddObservation(0f);
            sensor.AddObservation(0f);
        }

        //  Observaciones booleanas (2)
        sensor.AddObservation(_isWaitingForManaChoice ? 1f : 0f);
        sensor.AddObservation(_isWaitingForDiscardChoice ? 1f : 0f);
        // Total: 1 + 16 + 2 + (10 * 3) + 2 = 51 observaciones
    }
    public override void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
    {
        // Outside a running game nothing is masked.
        if (!_matchManager.gameInProgress)
        {
            return;
        }

        // Capped at 10 because the mask loops below cover only ten index slots.
        int myHandCount = Mathf.Min(_agentPlayerData.HandCard.Count, MAX_HAND_SIZE);
        int enemyHandCount = Mathf.Min(_agentOpponentData.HandCard.Count, MAX_HAND_SIZE);

        // True when some hand card is known and affordable from the mana of its own colour.
        bool hasPlayableCard = _agentPlayerData.HandCard.Any(
            id =>
            {
                Card card = GetCardById(id);
                return card != null && CanPlayCard(card);
            }
        );

        bool canDiscard = myHandCount > 0;

        // Main branch (0)
        if (_isWaitingForManaChoice)
        {
            // With a mana pick pending only main action 3 stays open. This branch is checked
            // first, so it wins if both flags are set.
            actionMask.SetActionEnabled(0, 0, false); // No jugar carta
            actionMask.SetActionEnabled(0, 1, false); // No descartar carta
            actionMask.SetActionEnabled(0, 2, false); // Terminar turno
            actionMask.SetActionEnabled(0, 4, false); // No descartar carta enemiga
        }
        else if (_isWaitingForDiscardChoice)
        {
            // With a discard pending only main action 4 stays open.
            actionMask.SetActionEnabled(0, 0, false); // No jugar carta
            actionMask.SetActionEnabled(0, 1, false); // No descartar carta
            actionMask.SetActionEnabled(0, 2, false); // Terminar turno
            actionMask.SetActionEnabled(0, 3, false); // No elegir maná
        }
        else
        {
            // In a normal turn, play and discard are offered only when possible, ending the turn
            // (2) is never masked, and follow-up actions 3 and 4 are closed.
            if (!hasPlayableCard)
                actionMask.SetActionEnabled(0, 0, false);

            if (!canDiscard)
                actionMask.SetActionEnabled(0, 1, false);

            actionMask.SetActionEnabled(0, 3, false);
            actionMask.SetActionEnabled(0, 4, false);
        }

        // Action 1 = selected card index
        if (myHandCount == 0)
        {
            // With an empty hand, index 0 stays enabled so the branch keeps at least one allowed
            // value.
            for (int i = 1; i < MAX_HAND_SIZE; i++)
            {
                actionMask.SetActionEnabled(1, i, false);
            }
        }
        else
        {
            // Closes indices past the last hand card; for example, with 4 cards, indices 4 through
            // 9 are disabled.
            for (int i = myHandCount; i < MAX_HAND_SIZE; i++)
            {
                actionMask.SetActionEnabled(1, i, false);
            }
        }

        // Action 2 = mana type, pero se mantiene activo porque no afecta al turno real

        // Action 3 = opponent card index
        if (_isWaitingForDiscardChoice)
        {
            // Branch 3 is trimmed only while a discard is pending, with index 0 kept open for an
            // empty opponent hand.
            if (enemyHandCount == 0)
            {
                for (int i = 1; i < MAX_HAND_SIZE; i++)
                {
                    actionMask.SetActionEnabled(3, i, false);
                }
            }
            else
            {
                for (int i = enemyHandCount; i < MAX_HAND_SIZE; i++)
                {
                    actionMask.SetActionEnabled(3, i, false);
                }
            }
        }
    }
    public override void OnActionReceived(ActionBuffers actions)
    {
        if (_matchManager.stoneInProgress)
        {
            // During the stone phase only branch 2 matters. It is clamped to 0–2 and passed to
            // PrepareMatch with the agent's wallet name, and the other branches are ignored.
            int manaChoice = Mathf.Clamp(actions.DiscreteActions[2], 0, 2);
            _matchManager.PrepareMatch(_agentPlayerData.WalletName, manaChoice);
            return;
        }

        if (!_matchManager.gameInProgress)
            return;

        // Counted before the turn check, so rejected out-of-turn decisions also count.
        _turnCount++;
        int action = actions.DiscreteActions[0];
        int cardIndex = actions.DiscreteActions[1];
        int manaChoiceNormal = actions.DiscreteActions[2];
        int opponentCardIndex = actions.DiscreteActions[3];

        if (!_agentPlayerData.Turn)
        {
            // Acting out of turn costs 0.5 and changes nothing else.
            AddReward(-0.5f);
            return;
        }

        // ==========================
        // MANA CHOICE
        // ==========================

        if (_isWaitingForManaChoice)
        {
            // Action 3 resolves the pending SelectChoise ability. The index into its choices is
            // the colour from GetNeededManaColor (0 red, 1 green, 2 blue), and the card is found
            // through the IncomeCard id stored when it was played.
            if (action == 3)
            {
                var card = GetCardById(_agentPlayerData.IncomeCard);
                var neededColor = GetNeededManaColor();
                switch (neededColor)
                {
                    case 0:
                        _matchManager.AgentChooseAbility(card.abilities.First(a => a.effect == AbilityEffect.SelectChoise).choices[0]);
                        break;
                    case 1:
                        _matchManager.AgentChooseAbility(card.abilities.First(a => a.effect == AbilityEffect.SelectChoise).choices[1]);
                        break;
                    case 2:
                        _matchManager.AgentChooseAbility(card.abilities.First(a => a.effect == AbilityEffect.SelectChoise).choices[2]);
                        break;
                }

                AddReward(0.2f);

                _isWaitingForManaChoice = false;

                if (_matchManager.gameInProgress)
                {
                    StartDecisionDelay();
                }
            }
            else
            {
                // Any other action during a pending mana pick costs 0.3 and keeps the flag set, so
                // the decision is asked for again.
                AddReward(-0.3f);
                if (_matchManager.gameInProgress)
                    StartDecisionDelay();
            }

            return;
        }

        // ==========================
        // DISCARD CHOICE
        // ==========================

        if (_isWaitingForDiscardChoice)
        {
            if (action == 4)
            {
                // Action 4 resolves a pending discard against the opponent's current hand.
                var enemyHandCount = _agentOpponentData.HandCard.Count;

                if (enemyHandCount == 0)
                {
                    // With no opponent cards, the owed discard is dropped with a 0.4 penalty.
                    _isWaitingForDiscardChoice = false;
                    AddReward(-0.4f);

                    if (_matchManager.gameInProgress)
                        StartDecisionDelay();

                    return;
                }
                else if (opponentCardIndex >= 0 && opponentCardIndex < enemyHandCount)
                {
                    var card = ChooseOpponentCardToDiscard();
                    // The manager gets the model's own index, checked above to lie inside the
                    // opponent hand.
                    _matchManager.DissolveOpponentCard(opponentCardIndex);
                    AddReward(0.3f);

                    // The flag stays set while IncomeCardValue is still positive, so another
                    // discard decision follows; at zero it is cleared.
                    if (_agentPlayerData.IncomeCardValue > 0)
                    {
                        if (_matchManager.gameInProgress)
                        {
                            StartDecisionDelay();
                        }
                    }
                    else
                    {
                        _isWaitingForDiscardChoice = false;
                        if (_matchManager.gameInProgress)
                        {
                            StartDecisionDelay();
                        }
                    }
                }
                else
                {
                    // An index outside the opponent hand costs 0.3 and keeps the discard pending.
                    AddReward(-0.3f);
                    if (_matchManager.gameInProgress)
                        StartDecisionDelay();
                }
            }
            else
            {
                AddReward(-0.3f);
                if (_matchManager.gameInProgress)
                    StartDecisionDelay();
            }
            return;
        }

        // ==========================
        // ACCIÓN 0: JUGAR CARTA
        // ==========================

        if (action == 0)
        {
            // The index must point into the hand; otherwise the decision costs 0.3.
            if (cardIndex >= 0 && cardIndex < _agentPlayerData.HandCard.Count)
            {
                // Playable cards are worked out again from the current hand on each decision.
                var validCards = _agentPlayerData.HandCard
                    .Select(GetCardById)
                    .Where(card => card != null && CanPlayCard(card))
                    .ToList();

                if (validCards.Any())
                {
                    // If the chosen card is not playable, the first playable card in hand order is
                    // played instead. For example, with hand [A,B,C], only C affordable and index
                    // 0, C is played.
                    var card = validCards.FirstOrDefault(c => c.id == _agentPlayerData.HandCard[cardIndex]) ?? validCards.First();

                    // These deltas rely on AgentPlayCard changing these same PlayerData objects
                    // during the call; if it does not, all three deltas stay zero.
                    int prevIncome = _agentPlayerData.RedIncome + _agentPlayerData.GreenIncome + _agentPlayerData.BlueIncome;
                    int prevHp = _agentPlayerData.Health;
                    int prevEnemyHp = _agentOpponentData.Health;

                    _matchManager.AgentPlayCard(_agentPlayerData.WalletName, card.id);

                    int incomeGain = (_agentPlayerData.RedIncome + _agentPlayerData.GreenIncome + _agentPlayerData.BlueIncome) - prevIncome;
                    int hpGain = _agentPlayerData.Health - prevHp;
                    // Computed as after minus before, so a negative value means the enemy lost
                    // health.
                    int enemyHpLoss = _agentOpponentData.Health - prevEnemyHp;

                    if (incomeGain > 0)
                        AddReward(0.3f);

                    if (hpGain > 0)
                        AddReward(0.2f);

                    if (enemyHpLoss < 0)
                        AddReward(0.3f);

                    // Each matching ability adds its bonus once, on top of the delta rewards. For
                    // example, two damage abilities and one income ability add 0.2 + 0.2 + 0.5.
                    foreach (var ability in card.abilities)
                    {
                        if (ability.effect == AbilityEffect.Damage ||
                            ability.effect == AbilityEffect.DamageHp ||
                            ability.effect == AbilityEffect.DamageShield)
                            AddReward(0.2f);

                        if (ability.effect == AbilityEffect.Heal ||
                            ability.effect == AbilityEffect.HealShield)
                            AddReward(0.2f);

                        if (ability.effect == AbilityEffect.DiscardCard)
                            AddReward(0.2f);

                        if (
                            ability.effect == AbilityEffect.GainIncomeBlue ||
                            ability.effect == AbilityEffect.GainIncomeGreen ||
                            ability.effect == AbilityEffect.GainIncomeRed
                        )
                            AddReward(0.5f);
                    }

                    // A self-targeted DiscardCardTrigger ends the turn at once, before the choice
                    // checks below.
                    if (CardEndsTurnAndDiscardsHand(card))
                    {
                        EndTurn();
                        return;
                    }

                    // Opens a mana pick. The card id goes into IncomeCard so action 3 can find the
                    // ability's choices.
                    if (card.abilities.Any(a => a.effect == AbilityEffect.SelectChoise))
                    {
                        _isWaitingForManaChoice = true;
                        _agentPlayerData.IncomeCard = card.id;

                        if (_matchManager.gameInProgress)
                        {
                            AddReward(0.2f);
                            StartDecisionDelay();
                        }
                        return;
                    }

                    // Opens an opponent discard whose count comes from the card's first
                    // DiscardCard ability. A card with both abilities opens only the mana pick,
                    // because that branch returns first.
                    if (card.abilities.Any(a => a.effect == AbilityEffect.DiscardCard))
                    {
                        _isWaitingForDiscardChoice = true;
                        _agentPlayerData.IncomeCardValue = GetDiscardAmount(card);

                        if (_matchManager.gameInProgress)
                        {
                            StartDecisionDelay();
                        }
                        return;
                    }

                    // If the game ended during the play, no further decision is scheduled.
                    if (_matchManager.gameInProgress)
                    {
                        StartDecisionDelay();
                        return;
                    }
                }
                else
                {
                    // With no affordable card at all, the turn ends.
                    EndTurn();
                    return;
                }
            }
            else
            {
                AddReward(-0.3f);
                if (_matchManager.gameInProgress)
                {
                    StartDecisionDelay();
                    return;
                }
            }
        }

        // ==========================
        // ACCIÓN 1: DESCARTAR
        // ==========================

        else if (action == 1)
        {
            // Any known card may be discarded, whether it is affordable or not.
            var discardableCards = _agentPlayerData.HandCard
                .Select(GetCardById)
                .Where(card => card != null)
                .ToList();

            if (discardableCards.Any())
            {
                // ElementAtOrDefault gives null for an out-of-range index, which matches no card,
                // so the choice falls back to the highest-priority card from ChooseCardToDiscard.
                var card = discardableCards.FirstOrDefault(c => c.id == _agentPlayerData.HandCard.ElementAtOrDefault(cardIndex)) ?? ChooseCardToDiscard(discardableCards);

                if (card != null)
                {
                    _matchManager.AgentDiscardCard(_agentPlayerData.WalletName, card.id);

                    // The hand count is read after the discard call, so the 0.2 reward applies
                    // only if 10 or more cards remain.
                    if (_agentPlayerData.HandCard.Count >= MAX_HAND_SIZE)
                        AddReward(0.2f);
                    else
                        AddReward(0.1f);
                }

                if (_matchManager.gameInProgress)
                {
                    StartDecisionDelay();
                    return;
                }
            }
            else
            {
                // With no known card to discard, the turn ends.
                EndTurn();
                return;
            }
        }

        // ==========================
        // ACCIÓN 2: TERMINAR TURNO
        // ==========================

        else if (action == 2)
        {
            // Ending with an affordable card still in hand costs 0.4; HasEnoughMana is already
            // false for an empty hand.
            if (_agentPlayerData.HandCard.Count > 0 && HasEnoughMana())
            {
                AddReward(-0.4f); // Dejó cartas jugables sin usar
            }
            else
            {
                AddReward(0.2f); // No tenía más opción real
            }

            EndTurn();
            return;
        }

        // ==========================
        // ACCIÓN INVÁLIDA
        // ==========================

        else
        {
            // Main action values 3 or 4 reach here when no choice is pending.
            AddReward(-0.3f);
            if (_matchManager.gameInProgress)
                StartDecisionDelay();
        }
    }
    /// <summary>
    /// A self-targeted DiscardCardTrigger marks a card that ends the turn and discards the hand; a
    /// null ability list counts as no.
    /// </summary>
    private bool CardEndsTurnAndDiscardsHand(Card card)
    {
        if (card.abilities != null)
        {
            foreach (var ability in card.abilities)
            {
                if (ability.effect == AbilityEffect.DiscardCardTrigger &&
                    ability.target == AbilityTarget.Self)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Value of the first DiscardCard ability, or 0 if the card has none.
    /// </summary>
    private int GetDiscardAmount(Card card)
    {
        foreach (var ability in card.abilities)
        {
            if (ability.effect == AbilityEffect.DiscardCard)
                return ability.value;
        }

        return 0;
    }

    /// <summary>
    /// Scores the end state of a turn as one reward. For example, take 2 cards left with one
    /// affordable (-0.3), higher income (+0.2), less mana (-0.1), equal health (-0.3) and equal
    /// shield (0). With _turnCount at 40, the short-turn bonus adds 0.06, for a total of -0.44.
    /// </summary>
    void EvaluateTurnEfficiency()
    {
        var me = _agentPlayerData;
        var opp = _agentOpponentData;

        if (me == null || opp == null) return;

        float efficiencyScore = 0f;

        // Penalizar si aún tiene cartas en mano
        if (me.HandCard.Count > 0)
        {
            if (!HasEnoughMana())
                efficiencyScore -= 0.2f;
            else
                efficiencyScore -= 0.3f;
        }

        // Income delta
        float myIncome = me.RedIncome + me.GreenIncome + me.BlueIncome;
        float oppIncome = opp.RedIncome + opp.GreenIncome + opp.BlueIncome;

        // Ties count against the agent for income and health but for it on mana; shield ties add
        // nothing.
        if (myIncome > oppIncome)
            efficiencyScore += 0.2f;
        else
            efficiencyScore -= 0.2f;

        // Mana acumulado frente al rival
        float myMana = me.RedMana + me.GreenMana + me.BlueMana;
        float oppMana = opp.RedMana + opp.GreenMana + opp.BlueMana;

        if (myMana < oppMana)
            efficiencyScore -= 0.1f;
        else
            efficiencyScore += 0.1f;

        // Ventaja de vida y escudo
        if (me.Health > opp.Health)
            efficiencyScore += 0.3f;
        else
            efficiencyScore -= 0.3f;

        if (me.Shield > opp.Shield)
            efficiencyScore += 0.1f;
        else if (me.Shield < opp.Shield)
            efficiencyScore -= 0.1f;

        // Bonus por turnos cortos
        float shortTurnBonus = Mathf.Clamp01(1f - (_turnCount / 100f));
        efficiencyScore += shortTurnBonus * 0.1f;

        // Bonus si mano vacía (buena gestión final)
        if (me.HandCard.Count == 0)
            efficiencyScore += 0.2f;

        AddReward(efficiencyScore);
    }

    private void EndTurn()
    {
        // The turn is scored before the flags are cleared, and the manager is told to pass the
        // turn only if the game still runs.
        EvaluateTurnEfficiency();
        _isWaitingForManaChoice = false;
        _isWaitingForDiscardChoice = false;

        if (_matchManager.gameInProgress)
        {
            _matchManager.AgentSkipTurn(_agentPlayerData.WalletName);
        }
    }

    public void OnMatchEnded(bool win, int myHp, int oppHp)
    {
        if (IsTraining)
        {
            // In training, the result is worth ±2. The health difference divided by 50 is clamped
            // to ±1; for example, 60 against 35 gives 0.5. (100 − decisions)/200 turns negative
            // past 100 decisions; for example, 140 gives -0.2.
            AddReward(win ? 2f : -2f);

            float hpDiff = myHp - oppHp;
            AddReward(Mathf.Clamp(hpDiff / 50f, -1f, 1f));

            AddReward((100f - _turnCount) / 200f);
        }

        // Reset and the episode ended in every mode, whether training or not.
        _turnCount = 0;

        EndEpisode();
    }


    private bool HasEnoughMana()
    {
        // True when any hand card is affordable from the mana of its own colour, not a check on
        // total mana.
        return _agentPlayerData.HandCard.Select(GetCardById).Any(card => card != null && CanPlayCard(card));
    }

    public override void Heuristic(in ActionBuffers actionsOut)
    {
    }


    #endregion
    #region Logic

    private Card GetCardById(string cardId)
    {
        // Linear search of the deck by id; it gives null for a missing deck or an unknown id.
        if (serverDeck == null || serverDeck.cards == null)
            return null;

        return serverDeck.cards
            .FirstOrDefault(c => c.card != null && c.card.id == cardId)?.card;
    }


    private bool CanPlayCard(Card card)
    {
        // Each card is paid only from the pool of its own colour; for example, a Green card
        // costing 3 needs GreenMana of at least 3. Any other type is never playable.
        switch (card.type)
        {
            case CardType.Red:
                return _agentPlayerData.RedMana >= card.coast;
            case CardType.Green:
                return _agentPlayerData.GreenMana >= card.coast;
            case CardType.Blue:
                return _agentPlayerData.BlueMana >= card.coast;
            default:
                return false;
        }
    }

    private int GetNeededManaColor()
    {
        // Picks the colour with the lowest income minus stored mana, with ties going to the first
        // of red, green, blue. For example, income 3/2/1 with mana 1/4/1 gives 2, -2, 0, so green
        // (1) is picked.
        var p = _agentPlayerData;

        float red = p.RedIncome - p.RedMana;
        float green = p.GreenIncome - p.GreenMana;
        float blue = p.BlueIncome - p.BlueMana;

        float[] scores = { red, green, blue };

        return Array.IndexOf(scores, scores.Min());
    }

    private string ChooseOpponentCardToDiscard()
    {
        // Returns the id of the costliest known opponent card, or null with no opponent data or an
        // empty hand.
        var opp = _agentOpponentData;

        if (opp == null || opp.HandCard.Count == 0)
            return null;

        var best = opp.HandCard
            .Select(GetCardById)
            .Where(c => c != null)
            .OrderByDescending(c => c.coast)
            .ToList();

        return best.First().id;
    }

    private Card ChooseCardToDiscard(List<Card> discardable)
    {
        var me = _agentPlayerData;

        if (discardable == null || discardable.Count == 0)
            return null;

        // The highest GetDiscardPriority wins; OrderByDescending is stable, so ties keep hand
        // order.
        return discardable
            .OrderByDescending(c => GetDiscardPriority(c, me))
            .First();
    }

    /// <summary>
    /// Score is cost × 0.3, minus 1 when the card's colour cannot pay for it, plus 0.5 per copy in
    /// hand, itself included. For example, a red card costing 4 with 2 red mana and two copies
    /// scores 1.2 − 1 + 1.0 = 1.2. Types other than the three colours get no penalty.
    /// </summary>
    private float GetDiscardPriority(Card c, PlayerData me)
    {
        // ==========================
        // NULL SAFE
        // ==========================
        if (c == null)
            return float.MinValue;
        // ==========================
        // PRIORITY SCORE
        // ==========================

        float priority = 0f;

        // Higher cost = higher priority
        priority += c.coast * 0.3f;

        // If not enough mana → lower priority
        switch (c.type)
        {
            case CardType.Red:
                priority -= me.RedMana < c.coast ? 1f : 0f;
                break;

            case CardType.Green:
                priority -= me.GreenMana < c.coast ? 1f : 0f;
                break;

            case CardType.Blue:
                priority -= me.BlueMana < c.coast ? 1f : 0f;
                break;
        }

        // Duplicates in hand raise priority
        int duplicates = me.HandCard.Count(id => id == c.id);
        priority += duplicates * 0.5f;

        return priority;
    }

    #endregion


}
