/*
 * Drives a spectator HUD for two sides of a match. Callers pass each stat's new and old value.
 * Each stat update method writes the new value into its text field, looks up a scene object by a
 * fixed name and plays a change effect when the two values differ. Wallet labels keep the raw
 * string and a per-side flag, so the toggle methods can swap between the whole string and the text
 * before its first dot. UpdateServerTurn restarts a one-second countdown coroutine.
 * ShowMatchResult starts the shake, castle tweens, finish fade and delayed winner panel, then
 * stops that countdown.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpectatorStatsUiManager : MonoBehaviour
{
    /// <summary>
    /// Single shared instance, assigned in Awake and cleared in OnDestroy; other code reaches the
    /// HUD through it.
    /// </summary>
    public static SpectatorStatsUiManager Instance { get; private set; }

    [SerializeField] GameObject turnZone;
    /// <summary>
    /// Handle of the running countdown, kept so that a new turn or the match result can stop it
    /// before anything else touches the timer text.
    /// </summary>
    private Coroutine _trackLocalTimeCoroutine;

    // Player Stats
    public TextMeshProUGUI player1GreenMana;
    public TextMeshProUGUI player1RedMana;
    public TextMeshProUGUI player1BlueMana;
    public TextMeshProUGUI player1GreenIncome;
    public TextMeshProUGUI player1RedIncome;
    public TextMeshProUGUI player1BlueIncome;
    public TextMeshProUGUI player1Health;
    public TextMeshProUGUI player1Shield;
    public GameObject workingPlayerShield;
    public GameObject brokenPlayerShield;

    //Opponent Stats
    public TextMeshProUGUI player2GreenMana;
    public TextMeshProUGUI player2RedMana;
    public TextMeshProUGUI player2BlueMana;
    public TextMeshProUGUI player2GreenIncome;
    public TextMeshProUGUI player2RedIncome;
    public TextMeshProUGUI player2BlueIncome;
    public TextMeshProUGUI player2Health;
    public TextMeshProUGUI player2Shield;
    public GameObject workingOpponentShield;
    public GameObject brokenOpponentShield;

    //Wallets
    public TextMeshProUGUI player1WalletName;
    public TextMeshProUGUI player2WalletName;
    /// <summary>
    /// Kept unchanged after display so the toggle methods can rebuild either form; the shown text
    /// may be a formatted or cut-down version of it.
    /// </summary>
    private string _localWalletRawName;      // e.g. a 0x address, a dotted domain name or plain text
    private string _opponentWalletRawName;
    /// <summary>
    /// Only set to true for dotted names; the toggles read it to decide which form to show next.
    /// </summary>
    private bool _isLocalWalletShowingFull;  // If true, currently showing the whole dotted name
    private bool _isOpponentWalletShowingFull;

    // Turns and times
    public TextMeshProUGUI currentTurn;
    public TextMeshProUGUI currentTime;

    [SerializeField] private Transform playerCastleObject;
    [SerializeField] private Transform opponentCastleObject;
    [SerializeField] private Transform playerCastleTarget;
    [SerializeField] private Transform opponentCastleTarget;

    /// <summary>
    /// Shared by both castle tweens in AnimateCastlesToFinishPositions; with the default 1 s the
    /// castles land well before the 2.5 s winner panel delay ends.
    /// </summary>
    [SerializeField] private float flyDuration = 1f;
    [SerializeField] private Ease flyEase = Ease.OutBack;
    [SerializeField] private float fadeDuration = 0.5f;

    [SerializeField] private List<AudioClip> audioClips;
    [SerializeField] private GameObject playerOutcomeEffectPanel;
    [SerializeField] private GameObject playerShowTurnEffect;
    [SerializeField] private GameObject playerWinnerPanelObject;
    [SerializeField] private GameObject opponentWinnerPanelObject;

    [SerializeField] private GameObject opponentOutcomeEffectPanel;
    [SerializeField] private GameObject opponentShowTurnEffect;
    [SerializeField] private CanvasGroup finishCanvasGroup;

    /// <summary>
    /// Handle of the finish fade, so a second call to FadeInFinishUI can stop the first before both
    /// write the same alpha.
    /// </summary>
    private Coroutine fadeCoroutine;

    private void Awake()
    {
        // The first instance to wake claims the slot. A later one destroys its whole GameObject,
        // not just this component, so the scene keeps one HUD.
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the slot, so destroying a duplicate does not null
        // out the live HUD.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void InitializeStats()
    {
        // Without a local player there is nothing to read, so every label keeps whatever it showed
        // before.
        if (Player.LocalPlayer == null) return;
        
        // The fixed second arguments act as the starting values. Change effects fire only where
        // the current value already differs from them, e.g. health 25 against 30 shows a -5
        // effect, while health 30 shows none.
        UpdateHealthLocalPlayer(Player.LocalPlayer.playerHealth, 30);
        UpdateShieldLocalPlayer(Player.LocalPlayer.playerShield, 10);
        UpdateRedManaLocalPlayer(Player.LocalPlayer.playerRedMana, 2);
        UpdateGreenManaLocalPlayer(Player.LocalPlayer.playerGreenMana, 2);
        UpdateBlueManaLocalPlayer(Player.LocalPlayer.playerBlueMana, 2);
        UpdateRedIncomeLocalPlayer(Player.LocalPlayer.playerRedIncome, 1);
        UpdateGreenIncomeLocalPlayer(Player.LocalPlayer.playerGreenIncome, 1);
        UpdateBlueIncomeLocalPlayer(Player.LocalPlayer.playerBlueIncome, 1);


        // The opponent's values are read from the same local player object, not from a second
        // player.
        UpdateHealthOpponent(Player.LocalPlayer.opponentHealth, 30);
        UpdateShieldOpponent(Player.LocalPlayer.opponentShield, 10);
        UpdateRedManaOpponent(Player.LocalPlayer.opponentRedMana, 2);
        UpdateGreenManaOpponent(Player.LocalPlayer.opponentGreenMana, 2);
        UpdateBlueManaOpponent(Player.LocalPlayer.opponentBlueMana, 2);
        UpdateRedIncomeOpponent(Player.LocalPlayer.opponentRedIncome, 1);
        UpdateGreenIncomeOpponent(Player.LocalPlayer.opponentGreenIncome, 1);
        UpdateBlueIncomeOpponent(Player.LocalPlayer.opponentBlueIncome, 1);
        
    }
    
    //Red Mana
    public void UpdateRedManaLocalPlayer(int newValue, int oldValue)
    {
        // Text is set before the effect so the label is current even when no effect plays.
        player1RedMana.text = newValue.ToString();
        int difference = newValue - oldValue;
        // GameObject.Find runs on every call, even when the difference is zero, and returns null
        // when no active object has this name. The scene must therefore contain an active object
        // named exactly this, carrying the ManaEffect component.
        ManaEffect manaEffect = GameObject.Find("PlayerRedMana").GetComponent<ManaEffect>();
        // A positive difference is a gain and a negative one a loss; e.g. going from 5 to 3 passes
        // -2 to the effect.
        if (difference != 0)
        {
            manaEffect.ShowManaDamage(difference);
        }
    }
    
    //Green Mana
    public void UpdateGreenManaLocalPlayer(int newValue, int oldValue)
    {
        player1GreenMana.text = newValue.ToString();
        int difference = newValue - oldValue;
        ManaEffect manaEffect = GameObject.Find("PlayerGreenMana").GetComponent<ManaEffect>();
        if (difference != 0)
        {
            manaEffect.ShowManaDamage(difference);
        }
    }
    
    //Blue Mana
    public void UpdateBlueManaLocalPlayer(int newValue, int oldValue)
    {
        player1BlueMana.text = newValue.ToString();
        int difference = newValue - oldValue;
        ManaEffect manaEffect = GameObject.Find("PlayerBlueMana").GetComponent<ManaEffect>();
        if (difference != 0)
        {
            manaEffect.ShowManaDamage(difference);
        }
    }
    
    //Red Income
    public void UpdateRedIncomeLocalPlayer(int newValue, int oldValue)
    {
        // Income is shown with a leading plus, so an income of 3 reads "+3".
        player1RedIncome.text = "+"+ newValue;
        int difference = newValue - oldValue;
        // Same lookup rule as the mana methods: an active object with this exact name and an
        // IncomeEffect component must exist.
        IncomeEffect incomeEffect = GameObject.Find("PlayerRedIncome").GetComponent<IncomeEffect>();
        if (difference != 0)
        {
            incomeEffect.ShowIncomeDamage(difference);
        }
    }
    
    //Green Income
    public void UpdateGreenIncomeLocalPlayer(int newValue, int oldValue)
    {
        player1GreenIncome.text = "+"+ newValue;
        int difference = newValue - oldValue;
        IncomeEffect incomeEffect = GameObject.Find("PlayerGreenIncome").GetComponent<IncomeEffect>();
        if (difference != 0)
        {
            incomeEffect.ShowIncomeDamage(difference);
        }
    }
    
    //Blue Income
    public void UpdateBlueIncomeLocalPlayer(int newValue, int oldValue)
    {
        player1BlueIncome.text = "+"+ newValue;
        int difference = newValue - oldValue;
        IncomeEffect incomeEffect = GameObject.Find("PlayerBlueIncome").GetComponent<IncomeEffect>();
        if (difference != 0)
        {
            incomeEffect.ShowIncomeDamage(difference);
        }
    }

    public void UpdateHealthLocalPlayer(int newValue, int oldValue)
    {
        player1Health.text = newValue.ToString();
        int difference = newValue - oldValue;
        // The effect object is a separate scene object named "PlayerHealth", found by name, not
        // the player1Health text field itself.
        DamageHealthEffect damageEffect = GameObject.Find("PlayerHealth").GetComponent<DamageHealthEffect>();
        if (difference != 0)
        {
            damageEffect.ShowHealthDamage(difference);
        }
    }

    public void UpdateShieldLocalPlayer(int newValue, int oldValue)
    {
        
        // The working and broken shield objects follow the new value: above zero shows the working
        // one, exactly zero shows the broken one. For example, going from 2 to 0 swaps to the
        // broken shield and passes -2 to the shield effect.
        workingPlayerShield.SetActive(newValue > 0);
        brokenPlayerShield.SetActive(newValue == 0);
        player1Shield.text = newValue.ToString();
        int difference = newValue - oldValue;
        DamageShieldEffect damageEffect = GameObject.Find("PlayerShield").GetComponent<DamageShieldEffect>();
        if (difference != 0)
        {
            damageEffect.ShowShieldDamage(difference);
        }
    }
    
    //RedIncome
    public void UpdateRedIncomeOpponent(int newValue, int oldValue)
    {
        // Opponent methods mirror the local ones but write to the player2 fields and look up names
        // starting with "Opponent".
        player2RedIncome.text = "+"+ newValue;
        int difference = newValue - oldValue;
        IncomeEffect incomeEffect = GameObject.Find("OpponentRedIncome").GetComponent<IncomeEffect>();
        if (difference != 0)
        {
            incomeEffect.ShowIncomeDamage(difference);
        }
    }
    
    //BlueIncome
    public void UpdateBlueIncomeOpponent(int newValue, int oldValue)
    {
        player2BlueIncome.text = "+"+ newValue;
        int difference = newValue - oldValue;
        IncomeEffect incomeEffect = GameObject.Find("OpponentBlueIncome").GetComponent<IncomeEffect>();
        if (difference != 0)
        {
            incomeEffect.ShowIncomeDamage(difference);
        }
    }
    
    //GreenIncome
    public void UpdateGreenIncomeOpponent(int newValue, int oldValue)
    {
        player2GreenIncome.text = "+"+ newValue;
        int difference = newValue - oldValue;
        IncomeEffect incomeEffect = GameObject.Find("OpponentGreenIncome").GetComponent<IncomeEffect>();
        if (difference != 0)
        {
            incomeEffect.ShowIncomeDamage(difference);
        }
    }
    
    //RedMana
    public void UpdateRedManaOpponent(int newValue, int oldValue)
    {
        player2RedMana.text = newValue.ToString();
        int difference = newValue - oldValue;
        ManaEffect manaEffect = GameObject.Find("OpponentRedMana").GetComponent<ManaEffect>();
        if (difference != 0)
        {
            manaEffect.ShowManaDamage(difference);
        }
    }
    
    //GreenMana
    public void UpdateGreenManaOpponent(int newValue, int oldValue)
    {
        player2GreenMana.text = newValue.ToString();
        int difference = newValue - oldValue;
        ManaEffect manaEffect = GameObject.Find("OpponentGreenMana").GetComponent<ManaEffect>();
        if (difference != 0)
        {
            manaEffect.ShowManaDamage(difference);
        }
    }
    
    //BlueMana
    public void UpdateBlueManaOpponent(int newValue, int oldValue)
    {
        player2BlueMana.text = newValue.ToString();
        int difference = newValue - oldValue;
        ManaEffect manaEffect = GameObject.Find("OpponentBlueMana").GetComponent<ManaEffect>();
        if (difference != 0)
        {
            manaEffect.ShowManaDamage(difference);
        }
    }

    public void UpdateShieldOpponent(int newValue, int oldValue)
    {
        // Same swap rule as the local shield, applied to the opponent's pair of shield objects.
        workingOpponentShield.SetActive(newValue > 0);
        brokenOpponentShield.SetActive(newValue == 0);
        player2Shield.text = newValue.ToString();
        int difference = newValue - oldValue;
        DamageShieldEffect damageEffect = GameObject.Find("OpponentShield").GetComponent<DamageShieldEffect>();
        if (difference != 0)
        {
            damageEffect.ShowShieldDamage(difference);
        }
    }

    public void UpdateHealthOpponent(int newValue, int oldValue)
    {
        player2Health.text = newValue.ToString();
        int difference = newValue - oldValue;
        DamageHealthEffect damageEffect = GameObject.Find("OpponentHealth").GetComponent<DamageHealthEffect>();
        if (difference != 0)
        {
            damageEffect.ShowHealthDamage(difference);
        }
    }

/// <summary>
/// Updates the local player's wallet name text.
    /// We store the full string, then call either Format(...) or the raw display:
    ///   - If 0x and no dot => treat as EOA => call ShortenAddress.Format(walletName)
    ///   - If dot => raw string => full by default
    ///   - otherwise plain text => remain plain
    /// </summary>
    /// <param name="walletName">Wallet name to display</param>
    public void UpdateLocalWallet(string walletName)
    {
        // Save raw
        _localWalletRawName = walletName;

        // Check for 0x but no dot
        if (walletName.StartsWith("0x") && !walletName.Contains("."))
        {
            // It's a raw EOA with a 0x address and no dot
            player1WalletName.text = ShortenAddress.Format(walletName);
            // A 0x string is stored as not showing full, yet the toggle ignores it because it has
            // no dot, so it stays in this form.
            _isLocalWalletShowingFull = false; // it's partial by definition
        }
        else if (walletName.Contains("."))
        {
            // Contains a dot => show raw by default
            player1WalletName.text = walletName;
            // Branch order matters: a string starting with 0x that also contains a dot lands here
            // and is shown whole, not formatted. For example "alpha.beta" shows "alpha.beta" and
            // the next toggle cuts it to "alpha".
            _isLocalWalletShowingFull = true; // raw string is effectively "full" now
        }
        else
        {
            // Otherwise, just display raw 
            player1WalletName.text = walletName;
            // walletName must not be null, because StartsWith and Contains are called on it before
            // any branch.
            _isLocalWalletShowingFull = false;
        }
    }

    /// <summary>
        /// Updates the opponent's wallet name text.
        /// Same logic as local:
        ///   - 0x => partial by default
        ///   - dot => raw by default
        ///   - else => plain
        /// </summary>
        /// <param name="walletName">Wallet name to display</param>
        public void UpdateOpponentWallet(string walletName)
        {
            // Same three-way rule as UpdateLocalWallet, writing to the opponent's field and flag.
            _opponentWalletRawName = walletName;

            if (walletName.StartsWith("0x") && !walletName.Contains("."))
            {
                player2WalletName.text = ShortenAddress.Format(walletName);
                _isOpponentWalletShowingFull = false;
            }
            else if (walletName.Contains("."))
            {
                player2WalletName.text = walletName;
                _isOpponentWalletShowingFull = true;
            }
            else
            {
                player2WalletName.text = walletName;
                _isOpponentWalletShowingFull = false;
            }
        }
        
    /// <summary>
    /// Toggles the local wallet name display.
    /// If the current string has a dot, we toggle between raw and the part before the dot.
    /// If it's plain (no dot), do nothing.
    /// </summary>
    public void ToggleLocalWalletName()
    {
        // If _localWalletRawName is empty or doesn't have a dot, do nothing
        if (string.IsNullOrEmpty(_localWalletRawName) || !_localWalletRawName.Contains("."))
        {
            // No domain name => no partial/full toggling
            return;
        }

        // The toggle alternates between states: full "alpha.beta" becomes "alpha", and the next
        // call brings back "alpha.beta".
        if (_isLocalWalletShowingFull)
        {
            // Currently showing raw => switch to partial-dot
            int splitIndex = _localWalletRawName.IndexOf('.');
            // Only the text before the first dot is kept, so "a.b.c" becomes "a".
            string dotSegment = _localWalletRawName.Substring(0, splitIndex);
            player1WalletName.text = dotSegment;
            _isLocalWalletShowingFull = false;
        }
        else
        {
            // Currently partial => show raw
            player1WalletName.text = _localWalletRawName;
            _isLocalWalletShowingFull = true;
        }
    }

    /// <summary>
    /// Same logic for the opponent.
    /// </summary>
    public void ToggleOpponentWalletName()
    {
        // Plain names and 0x strings without a dot return here, so clicking them never changes the
        // label.
        if (string.IsNullOrEmpty(_opponentWalletRawName) || !_opponentWalletRawName.Contains("."))
        {
            return;
        }

        if (_isOpponentWalletShowingFull)
        {
            // Switch to partial
            int splitIndex = _opponentWalletRawName.IndexOf('.');
            // Keeps the text before the first dot, as in the local toggle.
            string dotSegment = _opponentWalletRawName.Substring(0, splitIndex);
            player2WalletName.text = dotSegment;
            _isOpponentWalletShowingFull = false;
        }
        else
        {
            // Switch to raw
            player2WalletName.text = _opponentWalletRawName;
            _isOpponentWalletShowingFull = true;
        }
    }
    
    /// <summary>
    /// Updates the turn number and restarts the local turn timer
    /// </summary>
    public void UpdateServerTurn(int serverTurn, int serverTime, string serverWallet)
    {
        // Stopping the previous countdown first keeps two timers from writing the same text and
        // replaying the timer sound.
        if (_trackLocalTimeCoroutine != null)
        {
            StopCoroutine(_trackLocalTimeCoroutine);
            _trackLocalTimeCoroutine = null;
        }
        
        // serverWallet is not read here; only the turn number and time feed the display.
        turnZone.SetActive(true);
        PlayGameSound.Instance.GameEffect(SoundType.Turn);
        currentTurn.text = serverTurn.ToString();
        // StopCoroutine does not stop DOTween, so the endless pulse started in the countdown keeps
        // running after the old timer is stopped. Killing it and restoring scale 1 and the default
        // colour makes each new turn start from a neutral look, before the new countdown's first
        // tick (red and pulsing at 10 or less).
        DOTween.Kill(currentTime.transform);  
        currentTime.transform.localScale    = Vector3.one;
        currentTime.color = new Color32(211, 202, 165, 255);
        // The timer text is not cleared here, so until the first tick it still shows the last
        // value of the previous countdown. If serverTime is zero or less, that old value stays on
        // screen.
        _trackLocalTimeCoroutine = StartCoroutine(LocalTurnTimerRoutine(serverTime));
    }

    public void UpdateUIPlayerTurn(int playerTurn)
    {
        // Only the value 1 marks the local side. Any other value, including 0, highlights the
        // opponent.
        if (playerTurn == 1)
        {
            playerShowTurnEffect.SetActive(true);
            opponentShowTurnEffect.SetActive(false);
        }
        else
        {
            playerShowTurnEffect.SetActive(false);
            opponentShowTurnEffect.SetActive(true);
        }
    }

    /// <summary>
    /// Local approximation if the server doesn't store real-time clock.
    /// </summary>
    private IEnumerator LocalTurnTimerRoutine(int serverTime)
    {
        // Counts down whole seconds from the server value. For example, 12 shows 12 and 11 in the
        // default colour, then 10 through 1 in red with the timer sound. The text never shows 0:
        // the loop ends after 1, leaving "1" on screen with the pulse still running.
        int timeLeft = serverTime;
        while (timeLeft > 0)
        {
            currentTime.text = timeLeft.ToString();

            if (timeLeft <= 10)
            {
                PlayGameSound.Instance.GameEffect(SoundType.Timer);
                currentTime.color = new Color32(152, 25, 23, 255); 
                // Killing before starting the new scale tween matters because the loop runs every
                // second. Without it, each tick would add another endless yoyo tween on the same
                // transform.
                DOTween.Kill(currentTime.transform);  
                currentTime.transform.DOScale(1.2f, 0.5f).SetLoops(-1, LoopType.Yoyo);
            }

            yield return new WaitForSeconds(1f);
            timeLeft--;
        }
    }
    
    public void ShowMatchResult(PlayerType winner)
    {
        
        // SoundManager is null-checked, but CanvasShake and PlayGameSound are used directly, so
        // their instances must exist when the result arrives.
        CanvasShake.Instance.StartShake();
        SoundManager.Instance?.StopMusic();
        SoundManager.Instance?.SetAudioClips(audioClips);
        // The castle tweens and the fade start before the winner branch, so they run for every
        // outcome, including a draw.
        AnimateCastlesToFinishPositions();
        FadeInFinishUI();
        
        switch (winner)
        {
            case PlayerType.Player:
                playerOutcomeEffectPanel.SetActive(true);
                playerShowTurnEffect.SetActive(true);
                opponentShowTurnEffect.SetActive(false);
                
                StartCoroutine(PlayImpactEffect(playerWinnerPanelObject));
                break;
            case PlayerType.Opponent:
                opponentOutcomeEffectPanel.SetActive(true);
                playerShowTurnEffect.SetActive(false);
                opponentShowTurnEffect.SetActive(true);
                
                StartCoroutine(PlayImpactEffect(opponentWinnerPanelObject));
                break;
            // None hides both turn highlights and shows no outcome panel or winner panel. Values
            // outside these three cases change none of the panels.
            case PlayerType.None:
                playerShowTurnEffect.SetActive(false);
                opponentShowTurnEffect.SetActive(false);
                break;
        }
        
        // The countdown is stopped last. Its red colour and DOTween pulse are not reset here, so
        // the timer keeps its final look.
        if (_trackLocalTimeCoroutine == null)
            return;
        StopCoroutine(_trackLocalTimeCoroutine);
        _trackLocalTimeCoroutine = null;
    }
    
    private IEnumerator PlayImpactEffect(GameObject targetObject)
    {
        // The delay lets the shake, the castle flight and the fade run before the winner panel
        // appears. The coroutine belongs to this component, so disabling or destroying the HUD
        // first keeps the panel hidden.
        yield return new WaitForSeconds(2.5f);
        targetObject.SetActive(true);
    }

    private void AnimateCastlesToFinishPositions()
    {
        // Each castle needs both its object and its target assigned; a missing one skips only that
        // side's tween.
        if (playerCastleObject != null && playerCastleTarget != null)
        {
            // The target's world position is read once, when the tween starts, so moving the
            // target afterwards does not redirect the flight.
            playerCastleObject.DOMove(playerCastleTarget.position, flyDuration)
                              .SetEase(flyEase);
        }

        if (opponentCastleObject != null && opponentCastleTarget != null)
        {
            opponentCastleObject.DOMove(opponentCastleTarget.position, flyDuration)
                                 .SetEase(flyEase);
        }
    }
    
    private void FadeInFinishUI()
    {
        if (finishCanvasGroup == null) return;

        // The handle is never cleared when a fade finishes, so this may stop a fade that has
        // already ended, which has no effect.
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
        // The group's object is activated before the fade starts so it is visible, beginning from
        // alpha 0.
        finishCanvasGroup.gameObject.SetActive(true);
        fadeCoroutine = StartCoroutine(FadeCanvasGroup(finishCanvasGroup, 0f, 1f, fadeDuration));
    }

    private IEnumerator FadeCanvasGroup(
        CanvasGroup canvasGroup,
        float from,
        float to,
        float duration
    )
    {
        // Alpha follows elapsed time rather than frame count. With duration 0.5 and frames of 0.1
        // s, alpha goes 0.2, 0.4, 0.6, 0.8, 1.
        float time = 0f;
        canvasGroup.alpha = from;

        // A duration of zero or less skips the loop, and the last line sets the final alpha at
        // once.
        while (time < duration)
        {
            time += Time.deltaTime;
            // Mathf.Lerp clamps its fraction to the 0 to 1 range, so a long last frame cannot push
            // alpha past the target.
            canvasGroup.alpha = Mathf.Lerp(from, to, time / duration);
            yield return null;
        }

        // Setting the end value explicitly makes the fade finish exactly at the target, whatever
        // the last frame time was.
        canvasGroup.alpha = to;
    }
}
