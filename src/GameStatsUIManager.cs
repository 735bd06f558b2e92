/*
 * Displays both players' match stats, wallet names, turn state and a turn countdown, acting as a
 * scene singleton that other code reaches through Instance. Each stat setter takes the new and
 * previous value, writes the new one to its label and passes the difference to an effect component
 * found by object name, so effects play only on real changes. InitializeStats seeds every label
 * from Player.LocalPlayer against fixed starting values. UpdateServerTurn replaces any running
 * countdown coroutine with a new one and ShowGameOutcome stops it, so the shared handle field
 * keeps at most one countdown alive.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameStatsUIManager : MonoBehaviour
{
    /// <summary>
    /// Activated by UpdateServerTurn on every server turn update.
    /// </summary>
    [SerializeField] private GameObject turnZone;
    [SerializeField] private GameObject playerShowTurnEffect;
    [SerializeField] private GameObject opponentShowTurnEffect;

    /// <summary>
    /// Handle of the running countdown, or null when none runs; UpdateServerTurn and
    /// ShowGameOutcome stop it through this handle.
    /// </summary>
    private Coroutine _trackLocalTimeCoroutine;

    /// <summary>
    /// Set by the first instance to wake and cleared only by that same instance in OnDestroy.
    /// </summary>
    public static GameStatsUIManager Instance { get; private set; }

    [Header("Manacard")]
    public TextMeshProUGUI player1GreenMana;
    public TextMeshProUGUI player1RedMana;
    public TextMeshProUGUI player1BlueMana;

    public TextMeshProUGUI player1GreenIncome;
    public TextMeshProUGUI player1RedIncome;
    public TextMeshProUGUI player1BlueIncome;

    public TextMeshProUGUI player1Health;
    public TextMeshProUGUI player1Shield;

    /// <summary>
    /// Shield sprites swapped by UpdateShieldLocalPlayer: the working one above zero, the broken
    /// one at exactly zero.
    /// </summary>
    public GameObject workingPlayerShield;
    public GameObject brokenPlayerShield;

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

    /// <summary>
    /// Unshortened wallet names, kept so the toggle methods can switch between the full and the
    /// pre-dot form after the label has changed.
    /// </summary>
    private string _localWalletRawName;
    private string _opponentWalletRawName;

    /// <summary>
    /// True while the label shows the raw name in full; only names containing a dot ever set it.
    /// </summary>
    private bool _isLocalWalletShowingFull = false;
    private bool _isOpponentWalletShowingFull = false;

    [Header("Player")]
    public TextMeshProUGUI player1WalletName;
    public TextMeshProUGUI player2WalletName;

    [Header("Server Timer")]
    public TextMeshProUGUI currentTurn;
    public TextMeshProUGUI walletTurn;
    public TextMeshProUGUI currentTime;

    public Transform handTransform;

    private void Awake()
    {
        // The first instance claims the singleton and keeps its object; any later duplicate
        // destroys its whole GameObject, not just this component.
        if (Instance == null)
        {
            Instance = this;
            return;
        }

        if (Instance != this) Destroy(gameObject);
    }

    void OnDestroy()
    {
        // Only the owning instance clears the reference, so a destroyed duplicate cannot wipe out
        // the live singleton.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SkipTurnPlayer()
    {
        // Ignored unless it is the local player's turn and a match exists; the turn check runs
        // first, so Player.LocalPlayer itself must not be null here.
        if (!Player.LocalPlayer.MyTurn) return;
        if (Player.LocalPlayer.currentMatch == null) return;

        Player.LocalPlayer.SkipTurn();
    }

    public void ChangeCurrentTurn(bool myTurn)
    {
        PlayGameSound.Instance.GameEffect(SoundType.Turn);

        // Both effect objects are looked up by child name on each call, so they must stay direct
        // children with exactly these names.
        SkipTurnManager playerTurn = transform.Find("VFXActionEffect").GetComponent<SkipTurnManager>();
        SkipTurnManager afterCardVfx = transform.Find("VFXActionAfterCard").GetComponent<SkipTurnManager>();

        // Exactly one of the two turn indicators is active after these two lines.
        playerShowTurnEffect.SetActive(myTurn);
        opponentShowTurnEffect.SetActive(!myTurn);

        if (myTurn)
        {
            HapticManager.Play(HapticStrength.Medium);
            afterCardVfx.PlayTurnEffect();

            playerTurn.PlayTurnEffect();

            // Each card in the hand plays its optional turn effect, then pops up by 30% and back
            // over 0.4 s in total.
            foreach (Transform card in handTransform)
            {
                Transform turnVfx = card.Find("vfxPlayTurnEffect");
                if (turnVfx != null)
                {
                    PlayCardManager playCard = turnVfx.GetComponent<PlayCardManager>();
                    if (playCard != null)
                        playCard.PlayCardEffect();
                }

                card.DOScale(card.localScale * 1.3f, 0.2f).SetEase(Ease.OutQuad)
                    .OnComplete(() =>
                    {
                        // The shrink reads localScale when the grow ends, so a card at scale 1
                        // goes to 1.3 and back to 1; any scale change made during the grow carries
                        // over.
                        card.DOScale(card.localScale / 1.3f, 0.2f).SetEase(Ease.InQuad);
                    });
            }

            playerTurn.PlayTurnEffect();
        }
        else
        {
            // On the opponent's turn only the player turn effect is stopped; the after-card effect
            // is left as it is.
            playerTurn.StopTurnEffect();
        }
    }

    public void InitializeStats()
    {
        // Does nothing until a local player exists.
        if (Player.LocalPlayer == null)
        {
            return;
        }

        // Local
        UpdateHealthLocalPlayer(Player.LocalPlayer.playerHealth, 30);
        UpdateShieldLocalPlayer(Player.LocalPlayer.playerShield, 10);
        UpdateRedManaLocalPlayer(Player.LocalPlayer.playerRedMana, 2);
        UpdateGreenManaLocalPlayer(Player.LocalPlayer.playerGreenMana, 2);
        UpdateBlueManaLocalPlayer(Player.LocalPlayer.playerBlueMana, 2);
        UpdateRedIncomeLocalPlayer(Player.LocalPlayer.playerRedIncome, 1);
        UpdateGreenIncomeLocalPlayer(Player.LocalPlayer.playerGreenIncome, 1);
        UpdateBlueIncomeLocalPlayer(Player.LocalPlayer.playerBlueIncome, 1);

        // Opponent
        UpdateHealthOpponent(Player.LocalPlayer.opponentHealth, 30);
        UpdateShieldOpponent(Player.LocalPlayer.opponentShield, 10);
        UpdateRedManaOpponent(Player.LocalPlayer.opponentRedMana, 2);
        UpdateGreenManaOpponent(Player.LocalPlayer.opponentGreenMana, 2);
        UpdateBlueManaOpponent(Player.LocalPlayer.opponentBlueMana, 2);
        UpdateRedIncomeOpponent(Player.LocalPlayer.opponentRedIncome, 1);
        UpdateGreenIncomeOpponent(Player.LocalPlayer.opponentGreenIncome, 1);
        UpdateBlueIncomeOpponent(Player.LocalPlayer.opponentBlueIncome, 1);
    }

    // local player
    public void UpdateRedManaLocalPlayer(int newValue, int oldValue)
    {
        player1RedMana.text = newValue.ToString();
        // A positive difference means mana gained, a negative one mana spent; 5 after 3 passes +2
        // to the effect. The named object is looked up even when the difference is zero, so it
        // must exist in the scene, as Find returns null otherwise.
        int differenceMana = newValue - oldValue;
        ManaEffect vfxManager = GameObject.Find("PlayerRedMana").GetComponent<ManaEffect>();
        if (differenceMana != 0)
        {
            vfxManager.ShowManaDamage(differenceMana);
        }
    }

    public void UpdateGreenManaLocalPlayer(int newValue, int oldValue)
    {
        player1GreenMana.text = newValue.ToString();
        int differenceMana = newValue - oldValue;
        ManaEffect vfxManager = GameObject.Find("PlayerGreenMana").GetComponent<ManaEffect>();
        if (differenceMana != 0)
        {
            vfxManager.ShowManaDamage(differenceMana);
        }
    }

    public void UpdateBlueManaLocalPlayer(int newValue, int oldValue)
    {
        player1BlueMana.text = newValue.ToString();
        int differenceMana = newValue - oldValue;
        ManaEffect vfxManager = GameObject.Find("PlayerBlueMana").GetComponent<ManaEffect>();
        if (differenceMana != 0)
        {
            vfxManager.ShowManaDamage(differenceMana);
        }
    }

    public void UpdateRedIncomeLocalPlayer(int newValue, int oldValue)
    {
        // The label always carries a plus sign, so income 2 reads +2.
        player1RedIncome.text = "+" + newValue.ToString();
        int differenceIncome = newValue - oldValue;
        IncomeEffect vfxManager = GameObject.Find("PlayerRedIncome").GetComponent<IncomeEffect>();
        if (differenceIncome != 0)
        {
            vfxManager.ShowIncomeDamage(differenceIncome);
        }
    }

    public void UpdateGreenIncomeLocalPlayer(int newValue, int oldValue)
    {
        player1GreenIncome.text = "+" + newValue.ToString();
        int differenceIncome = newValue - oldValue;
        IncomeEffect vfxManager = GameObject.Find("PlayerGreenIncome").GetComponent<IncomeEffect>();
        if (differenceIncome != 0)
        {
            vfxManager.ShowIncomeDamage(differenceIncome);
        }
    }

    public void UpdateBlueIncomeLocalPlayer(int newValue, int oldValue)
    {
        player1BlueIncome.text = "+" + newValue.ToString();
        int differenceIncome = newValue - oldValue;
        IncomeEffect vfxManager = GameObject.Find("PlayerBlueIncome").GetComponent<IncomeEffect>();
        if (differenceIncome != 0)
        {
            vfxManager.ShowIncomeDamage(differenceIncome);
        }
    }

    public void UpdateHealthLocalPlayer(int newValue, int oldValue)
    {
        player1Health.text = newValue.ToString();
        int differenceDamage = newValue - oldValue;
        DamageHealthEffect vfxManager = GameObject.Find("PlayerHealth").GetComponent<DamageHealthEffect>();
        // Only a loss triggers the haptic pulse; a gain still plays the visual effect.
        if (differenceDamage != 0)
        {
            if (differenceDamage < 0)
            {
                HapticManager.Play(HapticStrength.Weak);
            }

            vfxManager.ShowHealthDamage(differenceDamage);
        }
    }

    public void UpdateShieldLocalPlayer(int newValue, int oldValue)
    {
        // From 3 to 0 the working shield hides, the broken one shows and the effect receives -3; a
        // negative value would leave both sprites inactive.
        workingPlayerShield.SetActive(newValue > 0);
        brokenPlayerShield.SetActive(newValue == 0);
        player1Shield.text = newValue.ToString();
        int differenceShield = newValue - oldValue;
        DamageShieldEffect vfxManager = GameObject.Find("PlayerShield").GetComponent<DamageShieldEffect>();
        if (differenceShield != 0)
        {
            if (differenceShield < 0)
            {
                HapticManager.Play(HapticStrength.Weak);
            }

            vfxManager.ShowShieldDamage(differenceShield);
        }
    }


    // opponent player
    public void UpdateRedIncomeOpponent(int newValue, int oldValue)
    {
        player2RedIncome.text = "+" + newValue.ToString();
        int differenceIncome = newValue - oldValue;
        IncomeEffect vfxManager = GameObject.Find("OpponentRedIncome").GetComponent<IncomeEffect>();
        if (differenceIncome != 0)
        {
            vfxManager.ShowIncomeDamage(differenceIncome);
        }
    }

    public void UpdateBlueIncomeOpponent(int newValue, int oldValue)
    {
        player2BlueIncome.text = "+" + newValue.ToString();
        int differenceIncome = newValue - oldValue;
        IncomeEffect vfxManager = GameObject.Find("OpponentBlueIncome").GetComponent<IncomeEffect>();
        if (differenceIncome != 0)
        {
            vfxManager.ShowIncomeDamage(differenceIncome);
        }
    }

    public void UpdateGreenIncomeOpponent(int newValue, int oldValue)
    {
        player2GreenIncome.text = "+" + newValue.ToString();
        int differenceIncome = newValue - oldValue;
        IncomeEffect vfxManager = GameObject.Find("OpponentGreenIncome").GetComponent<IncomeEffect>();
        if (differenceIncome != 0)
        {
            vfxManager.ShowIncomeDamage(differenceIncome);
        }
    }

    public void UpdateRedManaOpponent(int newValue, int oldValue)
    {
        player2RedMana.text = newValue.ToString();
        int differenceMana = newValue - oldValue;
        ManaEffect vfxManager = GameObject.Find("OpponentRedMana").GetComponent<ManaEffect>();
        if (differenceMana != 0)
        {
            vfxManager.ShowManaDamage(differenceMana);
        }
    }

    public void UpdateGreenManaOpponent(int newValue, int oldValue)
    {
        player2GreenMana.text = newValue.ToString();
        int differenceMana = newValue - oldValue;
        ManaEffect vfxManager = GameObject.Find("OpponentGreenMana").GetComponent<ManaEffect>();
        if (differenceMana != 0)
        {
            vfxManager.ShowManaDamage(differenceMana);
        }
    }

    public void UpdateBlueManaOpponent(int newValue, int oldValue)
    {
        player2BlueMana.text = newValue.ToString();
        int differenceMana = newValue - oldValue;
        ManaEffect vfxManager = GameObject.Find("OpponentBlueMana").GetComponent<ManaEffect>();
        if (differenceMana != 0)
        {
            vfxManager.ShowManaDamage(differenceMana);
        }
    }

    public void UpdateShieldOpponent(int newValue, int oldValue)
    {
        workingOpponentShield.SetActive(newValue > 0);
        brokenOpponentShield.SetActive(newValue == 0);
        player2Shield.text = newValue.ToString();
        int differenceShield = newValue - oldValue;
        DamageShieldEffect vfxManager = GameObject.Find("OpponentShield").GetComponent<DamageShieldEffect>();
        // Unlike the local shield, opponent shield losses play no haptic pulse.
        if (differenceShield != 0)
        {
            vfxManager.ShowShieldDamage(differenceShield);
        }
    }

    public void UpdateHealthOpponent(int newValue, int oldValue)
    {
        player2Health.text = newValue.ToString();
        int differenceDamage = newValue - oldValue;
        DamageHealthEffect vfxManager = GameObject.Find("OpponentHealth").GetComponent<DamageHealthEffect>();
        // No haptic pulse here either; only the visual effect plays.
        if (differenceDamage != 0)
        {
            vfxManager.ShowHealthDamage(differenceDamage);
        }
    }

    public void UpdateLocalWallet(string walletName)
    {
        _localWalletRawName = walletName;
        // Three cases: a 0x address with no dot is shortened; any name with a dot, even one
        // starting with 0x, is shown in full and marked full so the toggle can act; any other name
        // is shown as given.
        if (walletName.StartsWith("0x") && !walletName.Contains("."))
        {
            player1WalletName.text = ShortenAddress.Format(walletName);
            _isLocalWalletShowingFull = false;
        }
        else if (walletName.Contains("."))
        {
            player1WalletName.text = walletName;
            _isLocalWalletShowingFull = true;
        }
        else
        {
            player1WalletName.text = walletName;
            _isLocalWalletShowingFull = false;
        }
    }

    public void UpdateOpponentWallet(string walletName)
    {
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

    public void ToggleLocalWalletName()
    {
        // Only dotted names toggle; an empty name or a plain address leaves the label unchanged.
        if (string.IsNullOrEmpty(_localWalletRawName) || !_localWalletRawName.Contains("."))
            return;

        if (_isLocalWalletShowingFull)
        {
            // Cuts at the first dot, so abc.def.xyz shows as abc.
            int dotIndex = _localWalletRawName.IndexOf('.');
            string baseName = _localWalletRawName.Substring(0, dotIndex);
            player1WalletName.text = baseName;
            _isLocalWalletShowingFull = false;
        }
        else
        {
            player1WalletName.text = _localWalletRawName;
            _isLocalWalletShowingFull = true;
        }
    }

    public void ToggleOpponentWalletName()
    {
        // Same rules as the local toggle, applied to the opponent label.
        if (string.IsNullOrEmpty(_opponentWalletRawName) || !_opponentWalletRawName.Contains("."))
            return;

        if (_isOpponentWalletShowingFull)
        {
            int dotIndex = _opponentWalletRawName.IndexOf('.');
            string baseName = _opponentWalletRawName.Substring(0, dotIndex);
            player2WalletName.text = baseName;
            _isOpponentWalletShowingFull = false;
        }
        else
        {
            player2WalletName.text = _opponentWalletRawName;
            _isOpponentWalletShowingFull = true;
        }
    }

    public void UpdateServerTurn(int serverTurn, int serverTime, string serverWallet)
    {
        // Stops the previous turn's countdown first so two routines never write the timer label at
        // once.
        if (_trackLocalTimeCoroutine != null)
        {
            StopCoroutine(_trackLocalTimeCoroutine);
            _trackLocalTimeCoroutine = null;
        }

        turnZone.SetActive(true);

        currentTurn.text = serverTurn.ToString();

        // Unlike the wallet labels, any turn wallet starting with 0x is shortened, whether or not
        // it contains a dot.
        walletTurn.text = serverWallet.StartsWith("0x")
            ? ShortenAddress.Format(serverWallet)
            : serverWallet;

        // Kills the endless pulse left by the last countdown and restores the default scale and
        // colour before the new countdown starts.
        currentTime.transform.DOKill();
        currentTime.transform.localScale = Vector3.one;
        currentTime.color = new Color32(211, 202, 165, 255);

        // StartCoroutine runs the routine up to its first yield before returning, so the first
        // number (red and pulsing from 10 down) is already shown when this line finishes.
        _trackLocalTimeCoroutine = StartCoroutine(LocalTurnTimerRoutine(serverTime));
    }

    public void ShowGameOutcome(string outcome)
    {
        // GameCanvas must exist and carry a GameOutcomePanel, since both lookups are used without
        // a null check.
        var canvas = GameObject.Find("GameCanvas");
        var gameOutcome = canvas.GetComponent<GameOutcomePanel>();
        gameOutcome.ShowMatchResult(outcome);
        HapticManager.Play(HapticStrength.Long);

        // Stopping the countdown leaves the timer label at its last shown number.
        if (_trackLocalTimeCoroutine != null)
        {
            StopCoroutine(_trackLocalTimeCoroutine);
            _trackLocalTimeCoroutine = null;
        }
    }

    /// <summary>
    /// Counts down locally from the server's time, one tick per WaitForSeconds second, which
    /// follows Time.timeScale. For serverTime 12 it shows 12 and 11 in the default colour, then 10
    /// down to 1 in red, pulsing, with a timer sound each tick; the loop exits before writing 0,
    /// and a value of 0 or less writes nothing.
    /// </summary>
    private IEnumerator LocalTurnTimerRoutine(int serverTime)
    {
        int timeLeft = serverTime;
        while (timeLeft > 0)
        {
            currentTime.text = timeLeft.ToString();

            if (timeLeft <= 10)
            {
                PlayGameSound.Instance.GameEffect(SoundType.Timer);

                currentTime.color = new Color32(152, 25, 23, 255);
                // Each tick kills the running pulse before starting a new looping one, so loops
                // never stack.
                currentTime.transform.DOKill();
                // A loop count of -1 repeats forever; only a DOKill stops it.
                currentTime.transform.DOScale(1.2f, 0.5f).SetLoops(-1, LoopType.Yoyo);
            }

            yield return new WaitForSeconds(1f);
            timeLeft--;
        }
    }
}
