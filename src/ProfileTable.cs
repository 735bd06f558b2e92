/*
 * Builds the player profile screen: on start it loads the profile, on-chain game counts, balances,
 * recent transactions, referral stats and game history, then shows the main panel and fades out
 * the lobby background. The crypto win, draw, loss and PnL values fetched from the battle contract
 * are kept in fields so later steps can reuse them: the combined totals, the PnL line and the
 * crypto tab of the statistics panel. Secondary panels (per-mode statistics and the referral list)
 * are opened by public click handlers. The referral list is fetched once per opening and then
 * filtered by the search box and sorted by one header at a time. A toggle masks a set of text
 * fields with asterisks and remembers that choice in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using Thirdweb;
using Thirdweb.Examples;
using Thirdweb.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Model;

public class ProfileTable : MonoBehaviour
{
    /// <summary>
    /// Three-state sort for the referral headers; NextSort cycles None to Desc to Asc and back to
    /// None.
    /// </summary>
    private enum SortOrder
    {
        None = 0,
        Desc = 1,
        Asc = 2
    }

    [Header("UI Text Elements")]
    [SerializeField] private TMP_Text walletNameText;
    [SerializeField] private TMP_Text domainNameText;
    [SerializeField] private TMP_Text emailText;
    [SerializeField] private TMP_Text referralCodeText;
    [SerializeField] private TMP_Text registerDateText;
    [SerializeField] private TMP_Text totalGamesWinText;
    [SerializeField] private TMP_Text totalDrawGamesText;
    [SerializeField] private TMP_Text totalLoseGamesText;
    [SerializeField] private TMP_Text totalAmberBalance;
    [SerializeField] private TMP_Text totalPolBalance;
    [SerializeField] private TMP_Text totalPnlBalance;
    [SerializeField] private TMP_Text referralRegisteredText;
    [SerializeField] private TMP_Text referralCryptoText;
    [SerializeField] private TMP_Text referralNftText;

    [Header("UI Panels")]
    [SerializeField] private GameObject mainPanel;
    [SerializeField] private GameObject domainWalletPanel;
    [SerializeField] private GameObject playerPanels;
    [SerializeField] private GameObject profilesPanel;
    [SerializeField] private GameObject moreStatisticPanel;
    [SerializeField] private GameObject historyGamePanel;
    [SerializeField] private GameObject historyEmptyGamePanel;
    [SerializeField] private GameObject loaderPanel;

    [Header("More Statistics Options")]
    [SerializeField] private Image[] statisticOptionImages;
    [SerializeField] private TMP_Text headerStatisticText;
    [SerializeField] private TMP_Text winsText;
    [SerializeField] private TMP_Text drawsText;
    [SerializeField] private TMP_Text losesText;

    [Header("Transaction & Pnl")]
    [SerializeField] private Transform transactionsContainer;
    [SerializeField] private GameObject transactionHistoryItemPrefab;

    [Header("Game History")]
    [SerializeField] private Transform gameHistoryContainer;
    [SerializeField] private GameObject gameHistoryItemPrefab;

    [Header("More Referral Statistics - Content")]
    [SerializeField] private GameObject moreHistoryStatisticsPanel;
    [SerializeField] private Transform moreHistoryStatisticsContainer;
    [SerializeField] private GameObject moreHistoryStatisticsItemPrefab;
    [SerializeField] private GameObject loaderHistoryStatisticsPanel;
    [SerializeField] private GameObject registerDateHeaderObject;
    [SerializeField] private GameObject completedDateHeaderObject;

    [SerializeField] private TMP_InputField searchInput;
    [SerializeField] private TMP_Text countOfTotalPlayersText;

    [Header("Sort Icons (Milestone Progress)")]
    public Image milestoneDescIcon;
    public Image milestoneAscIcon;

    [Header("Sort Icons (Register Date)")]
    public Image registerDescIcon;
    public Image registerAscIcon;

    [Header("Sort Icons (Completed Date)")]
    public Image completedDescIcon;
    public Image completedAscIcon;

    [Header("Icon Sprites")]
    public Sprite iconGrey;
    public Sprite iconWhite;

    [Header("Hidden Text Data")]
    public TMP_Text[] textFields;
    public Image toggleButtonImage;
    public Sprite hideSprite;
    public Sprite showSprite;
    /// <summary>
    /// Snapshot of textFields taken by CheckerHiddenPlayerData; ShowOriginalText restores from it,
    /// so it must be filled before the toggle can un-hide.
    /// </summary>
    private string[] originalTexts;
    private bool isHidden = false;
    /// <summary>
    /// PlayerPrefs key holding 1 when the data is masked and 0 when shown; a missing key reads as
    /// shown.
    /// </summary>
    private const string HiddenKey = "myPlayerDataHidden";

    [SerializeField] private Color selectedColor = new Color(0.5568628f, 0.5568628f, 0.5568628f, 1f);
    [SerializeField] private Color defaultColor = Color.white;

    [Header("PNL Colors")]
    [SerializeField] private Color positiveColor = new Color(0.90588236f, 0.6431373f, 0.14117648f, 1f);
    [SerializeField] private Color negativeColor = Color.red;

    /// <summary>
    /// On-chain counters filled by UpdateGameStatisticsAsync; until then they hold BigInteger's
    /// default of zero, which the crypto statistics tab would show.
    /// </summary>
    private BigInteger cryptoGamesWin;
    private BigInteger cryptoGamesDrawn;
    private BigInteger cryptoGamesLost;
    /// <summary>
    /// PnL in the token's smallest unit; UpdateBalanceAndPnlAsync divides it by 10^18 for display.
    /// </summary>
    private BigInteger cryptoGamesPnl;

    /// <summary>
    /// Set even when loading failed, so Start never repeats the load for this instance.
    /// </summary>
    private bool dataLoaded = false;
    /// <summary>
    /// Guards ShowMoreReferralHistoryPanel against a second call while a fetch is still awaiting.
    /// </summary>
    private bool loadHistoryStatisticsProgress = false;
    private CancellationTokenSource _loadTokenSource;
    private SortOrder _registerSort = SortOrder.None;
    private SortOrder _completedSort = SortOrder.None;
    private SortOrder _milestoneSort = SortOrder.None;

    /// <summary>
    /// Full referral list from the last fetch; UpdateList filters and sorts a copy of it, so this
    /// order stays as received.
    /// </summary>
    private List<ReferralStatisticsItem> _allReferrals;

    private async void Start()
    {
        // Shows only the part before the first dot, e.g. "name.ext" becomes "name"; the panel
        // stays in its scene state when no domain is set.
        if (!string.IsNullOrEmpty(Player.LocalPlayer.domainWallet))
        {
            domainNameText.text = Player.LocalPlayer.domainWallet.Split('.')[0];
            domainWalletPanel.SetActive(true);
        }

        if (!dataLoaded)
        {
            await LoadAllDataAsync();
        }

        // Runs after the load so the snapshot of textFields holds the loaded values rather than
        // placeholder text.
        CheckerHiddenPlayerData();
    }

    private void CheckerHiddenPlayerData()
    {
        // Reads the saved choice, takes a fresh snapshot of the fields, then masks or restores
        // them and sets the button sprite to the opposite action.
        isHidden = PlayerPrefs.GetInt(HiddenKey, 0) == 1;

        originalTexts = new string[textFields.Length];
        for (int i = 0; i < textFields.Length; i++)
            originalTexts[i] = textFields[i].text;

        if (isHidden)
        {
            HideText();
            toggleButtonImage.sprite = showSprite;
        }
        else
        {
            ShowOriginalText();
            toggleButtonImage.sprite = hideSprite;
        }
    }

    public void OnToggleButtonClicked()
    {
        // Flips the state, applies it to the fields and persists it immediately with
        // PlayerPrefs.Save.
        isHidden = !isHidden;

        if (isHidden)
        {
            HideText();
            PlayerPrefs.SetInt(HiddenKey, 1);
            toggleButtonImage.sprite = showSprite;
        }
        else
        {
            ShowOriginalText();
            PlayerPrefs.SetInt(HiddenKey, 0);
            toggleButtonImage.sprite = hideSprite;
        }

        PlayerPrefs.Save();
    }

    private void HideText()
    {
        foreach (var tmp in textFields)
        {
            // Replaces each character with an asterisk, keeping the text's length; the real value
            // survives only in originalTexts.
            tmp.text = new string('*', tmp.text.Length);
        }
    }

    private void ShowOriginalText()
    {
        // Writes back the snapshot by index, so textFields and originalTexts must keep the same
        // length and order.
        for (int i = 0; i < textFields.Length; i++)
            textFields[i].text = originalTexts[i];
    }

    public void SpawnPrefabCastle()
    {
        DialogManager.Instance?.ShowChangeCastlePanel();
    }

    private async Task LoadAllDataAsync()
    {
        // The loader replaces the main panel while data loads; both checks skip any panel
        // reference left unassigned.
        if (loaderPanel)
            loaderPanel.SetActive(true);
        if (mainPanel)
            mainPanel.SetActive(false);

        // Any exception from the data chain is only logged, so the screen still opens, possibly
        // with partly filled fields.
        try
        {
            await UpdatePlayerDataAsync();
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error loading profile data: {ex.Message}");
        }

        dataLoaded = true;

        if (loaderPanel)
            loaderPanel.SetActive(false);
        if (mainPanel)
            mainPanel.SetActive(true);

        // Started only after the main panel is visible again.
        ToggleDetailsLobbyObject();
    }

    private void ToggleDetailsLobbyObject()
    {
        // Looks the background up by scene object name; if it or its CanvasGroup is absent nothing
        // happens.
        var lobbyBackgroundObjects = GameObject.Find("LobbyBackgroundObjects");
        var cgObjects = lobbyBackgroundObjects != null ? lobbyBackgroundObjects.GetComponent<CanvasGroup>() : null;

        if (cgObjects == null)
        {
            return;
        }

        // Stops any running tween on this group first so two fades cannot fight over its alpha.
        cgObjects.DOKill();

        // Fades alpha to 0 over one second at constant speed and deactivates the object when the
        // fade ends.
        cgObjects.DOFade(0f, 1f)
            .SetEase(Ease.Linear)
            .OnComplete(() => { cgObjects.gameObject.SetActive(false); });

        // Reactivates an inactive object right after starting the tween, so the fade runs and the
        // completion callback hides it again.
        if (!cgObjects.gameObject.activeSelf)
        {
            cgObjects.gameObject.SetActive(true);
        }
    }

    private async Task UpdatePlayerDataAsync()
    {
        // A null profile aborts before any other request, leaving every text field unchanged.
        var profile = await ProfileService.GetProfileAsync();

        if (profile == null)
        {
            Debug.LogError("Profile is null.");
            return;
        }

        // The steps run one after another; UpdateGameStatisticsAsync must finish before
        // UpdateBalanceAndPnlAsync reads cryptoGamesPnl and before the totals below are summed.
        await GetNftByWallet();

        await UpdateGameStatisticsAsync();
        await UpdateBalanceAndPnlAsync();
        await UpdateReferralSystemAsync();
        await UpdateGameHistoryAsync();

        // DateTime.Parse throws on an unparsable createdAt; LoadAllDataAsync catches it, leaving
        // the fields below unset.
        var registerDate = DateTime.Parse(profile.createdAt);
        walletNameText.text = ShortenAddress.Format(profile.walletAddress);
        emailText.text = profile.email;
        referralCodeText.text = profile.referralId;
        registerDateText.text = registerDate.ToString("yyyy-MM-dd");
        // Each total adds the contract's crypto count to the profile's free and agent counts, e.g.
        // 3 crypto + 5 free + 2 agent wins shows 10.
        var totalWin = cryptoGamesWin + new BigInteger(profile.freeGamesWin) + new BigInteger(profile.agentGamesWin);
        totalGamesWinText.text = totalWin.ToString();
        var totalDrawn = cryptoGamesDrawn + new BigInteger(profile.freeGamesDraw) + new BigInteger(profile.agentGamesDraw);
        totalDrawGamesText.text = totalDrawn.ToString();
        var totalLost = cryptoGamesLost + new BigInteger(profile.freeGamesLose) + new BigInteger(profile.agentGamesLose);
        totalLoseGamesText.text = totalLost.ToString();
        CastleDisplayManager.Instance.ShowCastle(
            profile.selectedCastle
        );
    }

    /// <summary>
    /// Checks castle ownership for the lower-cased active wallet address; failures are logged as
    /// warnings so the rest of the profile still loads.
    /// </summary>
    private async Task GetNftByWallet()
    {
        try
        {
            var walletAddress = (await ThirdwebManager.Instance.GetActiveWallet().GetAddress()).ToLower();
            await CastleNftManager.Instance.CheckCastleOwnershipAsync(walletAddress, 0);
            Debug.Log("Castle check passed");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Castle check skipped due to error: {ex.Message}");
        }
    }

    private async Task UpdateGameStatisticsAsync()
    {
        // Four sequential contract reads for the active wallet; the fields are only assigned after
        // all of them succeed, so a failing read leaves all four at their earlier values.
        var myAddress = await ThirdwebManager.Instance.GetActiveWallet().GetAddress();
        var totalDrawn = await BattleContractService.GetTotalGamesDrawn(myAddress);
        var totalLost = await BattleContractService.GetTotalGamesLost(myAddress);
        var totalWins = await BattleContractService.GetTotalGamesWin(myAddress);
        var cryptoPnl = await BattleContractService.GetCryptoPnl(myAddress);

        cryptoGamesWin = totalWins;
        cryptoGamesDrawn = totalDrawn;
        cryptoGamesLost = totalLost;
        cryptoGamesPnl = cryptoPnl;
    }

    private async Task UpdateBalanceAndPnlAsync()
    {
        totalAmberBalance.text = FormatBalance(AmberManager.Instance.GetAmberBalance());
        // The POL balance string is shown as returned, without FormatBalance.
        totalPolBalance.text = await MaticManager.Instance.GetPolBalance();

        // Converts from 18-decimal units, e.g. 1500000000000000000 becomes 1.5 and is shown as
        // "+1.5" in the positive color.
        var divisor = BigInteger.Pow(10, 18);
        var pnl = (decimal)cryptoGamesPnl / (decimal)divisor;

        if (pnl < 0)
        {
            // Formats the absolute value and adds the sign in front, so -2500 becomes "-2.5K"
            // rather than a negative number passed to FormatBalance.
            totalPnlBalance.text = "-" + FormatBalance(Math.Abs(pnl));
            totalPnlBalance.color = negativeColor;
        }
        else if (pnl > 0)
        {
            totalPnlBalance.text = "+" + FormatBalance(pnl);
            totalPnlBalance.color = positiveColor;
        }
        else
        {
            // Zero gets no sign and uses the positive color.
            totalPnlBalance.text = FormatBalance(pnl);
            totalPnlBalance.color = positiveColor;
        }

        // Fetches the rows before clearing the container; if the fetch throws, the old rows stay.
        var lastThree = await GetLastThreeGameTransactionsAsync();
        foreach (Transform child in transactionsContainer)
        {
            Destroy(child.gameObject);
        }

        foreach (var tx in lastThree)
        {
            GameObject itemObj = Instantiate(transactionHistoryItemPrefab, transactionsContainer);
            var item = itemObj.GetComponent<TransactionHistoryItem>();
            item.Setup(tx);
        }
    }

    private async Task<List<TransactionHistoryData>> GetLastThreeGameTransactionsAsync()
    {
        var transactions = new List<TransactionHistoryData>();
        var wallet = await ThirdwebManager.Instance.GetActiveWallet().GetAddress();
        var myWallet = wallet.ToLower();
        var allPlayedGames = await BattleContractService.GetAllPlayedGames(myWallet);
        // Reverses the played-games array and keeps its first three entries, which were the last
        // three of the original order.
        Array.Reverse(allPlayedGames);
        var gamesToProcess = Math.Min(3, allPlayedGames.Length);
        for (var i = 0; i < gamesToProcess; i++)
        {
            var game = await BattleContractService.GetGameDetails(allPlayedGames[i]);
            // Stake converted from 18-decimal units to a display amount.
            decimal stakeDecimal = (decimal)game.Stakes / (decimal)BigInteger.Pow(10, 18);
            decimal? depositAmount = null;

            // Plain string equality against the lower-cased wallet, so these matches depend on the
            // addresses from GetGameDetails being lower-case too.
            var isPlayer1 = game.Player1 == myWallet;
            var isPlayer2 = game.Player2 == myWallet;

            if (isPlayer1)
            {
                if (game.Player2 == myWallet && game.Winner == myWallet)
                {
                    depositAmount = stakeDecimal;
                }
                else if (game.Player2 != myWallet)
                {
                    // When the winner equals this fixed address, the credit equals the stake
                    // itself.
                    if (game.Winner == "0xdb2cc8e6747d81399dc6e6619220e8d46f3ce787")
                    {
                        depositAmount = stakeDecimal;
                    }
                    else if (game.Winner == myWallet)
                    {
                        // A win credits twice the stake minus ten percent, e.g. a stake of 2 gives
                        // 2 * 2 * 0.9 = 3.6.
                        depositAmount = (stakeDecimal * 2m) * 0.9m;
                    }
                }
            }
            else if (isPlayer2)
            {
                // Player 2 gets the same credit rules as the player 1 branch above, except that
                // the winner is lower-cased before the fixed-address check.
                if (game.Winner.ToLowerInvariant() == "0xdb2cc8e6747d81399dc6e6619220e8d46f3ce787")
                {
                    depositAmount = stakeDecimal;
                }
                else if (game.Winner == myWallet)
                {
                    depositAmount = (stakeDecimal * 2m) * 0.9m;
                }
            }

            // Each game yields an optional credit row followed by a debit row for the stake, so
            // three games give three to six rows.
            if (depositAmount.HasValue)
            {
                transactions.Add(new TransactionHistoryData
                {
                    isDeposit = true,
                    amount = depositAmount.Value,
                });
            }

            transactions.Add(new TransactionHistoryData
            {
                isDeposit = false,
                amount = stakeDecimal,
            });
        }

        return transactions;
    }

    private async Task UpdateReferralSystemAsync()
    {
        // A null result only logs an error, and the referral counters keep their current text.
        var stats = await ProfileService.GetReferralStatsAsync();

        if (stats != null)
        {
            referralRegisteredText.text = stats.referralRegistered.ToString();
            referralCryptoText.text = stats.referralCrypto.ToString();
            referralNftText.text = stats.referralNft.ToString();
        }
        else
        {
            Debug.LogError("Failed to retrieve referral statistics.");
        }
    }

    private async Task UpdateGameHistoryAsync()
    {
        // Uses the cached profile, which depends on GetProfileAsync having run earlier in
        // UpdatePlayerDataAsync.
        var profile = ProfileService.GetCachedProfile();

        if (profile == null)
        {
            Debug.LogError("Profile is null.");
            return;
        }

        var currentWallet = profile.walletAddress.ToLower();

        // Requests up to four games for the lower-cased wallet address.
        var history = await ProfileService.GetGamesHistoryAsync(currentWallet, 4);

        // Old rows are cleared before the null check, so a failed or empty response leaves the
        // list empty and shows the empty-state panel.
        foreach (Transform child in gameHistoryContainer)
        {
            Destroy(child.gameObject);
        }

        if (history != null && history.games is { Length: > 0 })
        {
            historyGamePanel.SetActive(true);
            historyEmptyGamePanel.SetActive(false);

            foreach (var gameData in history.games)
            {
                var go = Instantiate(gameHistoryItemPrefab, gameHistoryContainer);
                var historyItem = go.GetComponent<GameHistoryItem>();
                // Items whose prefab lacks the component stay in the container but are not set up.
                if (historyItem == null)
                {
                    continue;
                }

                historyItem.Setup(gameData, currentWallet);
            }
        }
        else
        {
            historyGamePanel.SetActive(false);
            historyEmptyGamePanel.SetActive(true);
        }
    }

    public async void ShowMoreStatistic()
    {
        profilesPanel.SetActive(false);
        moreStatisticPanel.SetActive(true);

        // Opens on the agent tab each time.
        SetSelectedStatistic("agent");
        await UpdateMoreStatisticDataAsync("agent");
    }


    private void SetSelectedStatistic(string statType)
    {
        // Index 0 maps to agent, 1 to free and every higher index to crypto; the matching image
        // gets selectedColor and all others defaultColor, comparing case-insensitively.
        for (var i = 0; i < statisticOptionImages.Length; i++)
        {
            var currentType = i switch
            {
                0 => "agent",
                1 => "free",
                _ => "crypto"
            };

            statisticOptionImages[i].color = currentType.Equals(
                statType,
                StringComparison.OrdinalIgnoreCase
            )
                ? selectedColor
                : defaultColor;
        }
    }

    /// <summary>
    /// Completes synchronously; it only fills texts and returns an already finished task.
    /// </summary>
    private Task UpdateMoreStatisticDataAsync(string statType)
    {
        // The crypto tab reads the counters cached by UpdateGameStatisticsAsync, while the other
        // tabs read the cached profile.
        if (statType.Equals("crypto", StringComparison.OrdinalIgnoreCase))
        {
            headerStatisticText.text = LocalizationManager.Instance.GetLocalizedValue("player-statistics-amber");
            winsText.text = cryptoGamesWin.ToString();
            drawsText.text = cryptoGamesDrawn.ToString();
            losesText.text = cryptoGamesLost.ToString();
        }
        else
        {
            var profile = ProfileService.GetCachedProfile();

            if (profile == null)
            {
                Debug.LogError("Profile is null.");
                return Task.CompletedTask;
            }

            if (statType.Equals("agent", StringComparison.OrdinalIgnoreCase))
            {
                headerStatisticText.text = LocalizationManager.Instance.GetLocalizedValue("player-statistics-agent");
                winsText.text = profile.agentGamesWin.ToString();
                drawsText.text = profile.agentGamesDraw.ToString();
                losesText.text = profile.agentGamesLose.ToString();
            }
            else if (statType.Equals("free", StringComparison.OrdinalIgnoreCase))
            {
                headerStatisticText.text = LocalizationManager.Instance.GetLocalizedValue("player-statistics-free");
                winsText.text = profile.freeGamesWin.ToString();
                drawsText.text = profile.freeGamesDraw.ToString();
                losesText.text = profile.freeGamesLose.ToString();
            }
        }

        return Task.CompletedTask;
    }

    public async void OnStatisticOptionClicked(string statType)
    {
        SetSelectedStatistic(statType);
        await UpdateMoreStatisticDataAsync(statType);
    }

    public void OnReturnFromStatisticsClicked()
    {
        playerPanels.SetActive(true);
        profilesPanel.SetActive(true);
        moreStatisticPanel.SetActive(false);
    }

    public void ShowMoreLastGamesPanelForCurrentProfile()
    {
        var profile = ProfileService.GetCachedProfile();

        if (profile == null)
        {
            Debug.LogError("Profile is null.");
            return;
        }

        // Passes the wallet lower-cased, the same form UpdateGameHistoryAsync uses.
        ShowMoreLastGamesPanelForWallet(profile.walletAddress.ToLower());
    }

    public void ShowMoreLastGamesPanelForWallet(string address)
    {
        DialogManager.Instance.ShowMoreGamesPanel(address);
    }

    public async void ShowMoreReferralHistoryPanel()
    {
        // A second click while the fetch is still awaiting returns at once instead of starting
        // another request.
        if (loadHistoryStatisticsProgress)
        {
            return;
        }

        loadHistoryStatisticsProgress = true;
        playerPanels.SetActive(false);
        profilesPanel.SetActive(false);
        moreHistoryStatisticsPanel.SetActive(true);
        loaderHistoryStatisticsPanel.SetActive(true);
        // Hides the container and destroys old rows before fetching, so stale rows never show
        // under the loader.
        moreHistoryStatisticsContainer.gameObject.SetActive(false);

        foreach (Transform child in moreHistoryStatisticsContainer)
        {
            Destroy(child.gameObject);
        }

        var resp = await ProfileService.GetReferralsStatisticsAsync();

        // With no data the loader is hidden and the flag cleared, but the container stays hidden,
        // so the panel shows nothing.
        if (resp?.referrals == null)
        {
            Debug.LogWarning("No referrals data received.");
            loaderHistoryStatisticsPanel.SetActive(false);
            loadHistoryStatisticsProgress = false;
            return;
        }

        _allReferrals = resp.referrals;

        // Shows the received count against the registered-referrals text already on screen, e.g.
        // "12 / 30".
        countOfTotalPlayersText.text = $"{_allReferrals.Count} / {referralRegisteredText.text}";

        // Removing before adding keeps exactly one search listener however often the panel is
        // reopened.
        searchInput.onValueChanged.RemoveListener(OnSearchChanged);
        searchInput.onValueChanged.AddListener(OnSearchChanged);

        // All sort icons are reset to grey; the sort fields themselves are left as they were and
        // are still applied by UpdateList.
        SetRegisterIcons(SortOrder.None);
        SetCompletedIcons(SortOrder.None);
        SetMilestoneIcons(SortOrder.None);

        UpdateList();


        loaderHistoryStatisticsPanel.SetActive(false);
        moreHistoryStatisticsContainer.gameObject.SetActive(true);
        loadHistoryStatisticsProgress = false;
    }

    private void OnSearchChanged(string _)
    {
        UpdateList();
    }

    // Click handlers
    public void OnRegisterHeaderClick()
    {
        // Clearing the other two sorts first keeps at most one sort active at a time.
        _completedSort = SortOrder.None;
        SetCompletedIcons(SortOrder.None);
        _milestoneSort = SortOrder.None;
        SetMilestoneIcons(SortOrder.None);

        // Repeated clicks on the same header cycle Desc, Asc, then no sort.
        _registerSort = NextSort(_registerSort);
        SetRegisterIcons(_registerSort);
        UpdateList();
    }

    public void OnCompletedHeaderClick()
    {
        _registerSort = SortOrder.None;
        SetRegisterIcons(SortOrder.None);
        _milestoneSort = SortOrder.None;
        SetMilestoneIcons(SortOrder.None);

        _completedSort = NextSort(_completedSort);
        SetCompletedIcons(_completedSort);
        UpdateList();
    }

    public void OnMilestoneHeaderClick()
    {
        _registerSort = SortOrder.None;
        SetRegisterIcons(SortOrder.None);
        _completedSort = SortOrder.None;
        SetCompletedIcons(SortOrder.None);

        _milestoneSort = NextSort(_milestoneSort);
        SetMilestoneIcons(_milestoneSort);
        UpdateList();
    }

    private SortOrder NextSort(SortOrder current)
    {
        switch (current)
        {
            case SortOrder.None: return SortOrder.Desc;
            case SortOrder.Desc: return SortOrder.Asc;
            // Asc and any other value fall back to None, closing the cycle.
            default: return SortOrder.None;
        }
    }

    private void SetRegisterIcons(SortOrder state)
    {
        // The arrow matching the state turns white, the other stays grey, and both are grey for
        // None.
        registerDescIcon.sprite = state == SortOrder.Desc ? iconWhite : iconGrey;
        registerAscIcon.sprite = state == SortOrder.Asc ? iconWhite : iconGrey;
    }

    private void SetCompletedIcons(SortOrder state)
    {
        completedDescIcon.sprite = state == SortOrder.Desc ? iconWhite : iconGrey;
        completedAscIcon.sprite = state == SortOrder.Asc ? iconWhite : iconGrey;
    }

    private void SetMilestoneIcons(SortOrder state)
    {
        milestoneDescIcon.sprite = state == SortOrder.Desc ? iconWhite : iconGrey;
        milestoneAscIcon.sprite = state == SortOrder.Asc ? iconWhite : iconGrey;
    }

    private void UpdateList()
    {
        if (_allReferrals == null)
        {
            return;
        }

        // Filters by a case-insensitive substring of the wallet address; an empty search copies
        // the whole list, so the sorts below never reorder _allReferrals.
        var filter = searchInput.text;
        List<ReferralStatisticsItem> list = string.IsNullOrEmpty(filter)
            ? new List<ReferralStatisticsItem>(_allReferrals)
            : _allReferrals.FindAll(item =>
                item.walletAddress.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
            );

        // Only the first active sort is applied, checked in the order register, completed,
        // milestone.
        if (_registerSort != SortOrder.None)
        {
            list.Sort((a, b) =>
            {
                // DateTime.Parse throws on an unparsable registerDate, which stops the sort.
                var dateA = DateTime.Parse(a.registerDate);
                var dateB = DateTime.Parse(b.registerDate);
                return _registerSort == SortOrder.Asc
                    ? dateA.CompareTo(dateB)
                    : dateB.CompareTo(dateA);
            });
        }
        else if (_completedSort != SortOrder.None)
        {
            list.Sort((a, b) =>
            {
                // Entries with an unparsable or missing completion date sort after dated ones in
                // both directions; two undated entries compare equal.
                var hasA = DateTime.TryParse(a.completedAt, out var dateA);
                var hasB = DateTime.TryParse(b.completedAt, out var dateB);

                if (!hasA && !hasB)
                {
                    return 0;
                }

                if (!hasA)
                {
                    return 1;
                }

                if (!hasB)
                {
                    return -1;
                }

                return _completedSort == SortOrder.Asc
                    ? dateA.CompareTo(dateB)
                    : dateB.CompareTo(dateA);
            });
        }
        else if (_milestoneSort != SortOrder.None)
        {
            list.Sort((a, b) =>
            {
                // The score counts completed milestones out of five, e.g. training and AI matches
                // done gives 2; List.Sort is unstable, so equal scores may change relative order.
                var scoreA = (a.trainingCompleted ? 1 : 0)
                             + (a.aiMatchesCompleted ? 1 : 0)
                             + (a.freeMatchesCompleted ? 1 : 0)
                             + (a.cryptoMatchesCompleted ? 1 : 0)
                             + (a.rareNftReceived ? 1 : 0);

                var scoreB = (b.trainingCompleted ? 1 : 0)
                             + (b.aiMatchesCompleted ? 1 : 0)
                             + (b.freeMatchesCompleted ? 1 : 0)
                             + (b.cryptoMatchesCompleted ? 1 : 0)
                             + (b.rareNftReceived ? 1 : 0);

                return _milestoneSort == SortOrder.Desc
                    ? scoreB.CompareTo(scoreA)
                    : scoreA.CompareTo(scoreB);
            });
        }

        // Called with the filtered copy even when no sort is active, so the rows follow the
        // received order.
        RenderReferrals(list);
    }

    private void RenderReferrals(List<ReferralStatisticsItem> list)
    {
        // Clears existing rows; Destroy takes effect at frame end, so old and new rows briefly
        // share the container within this frame.
        foreach (Transform child in moreHistoryStatisticsContainer)
        {
            Destroy(child.gameObject);
        }


        for (var i = 0; i < list.Count; i++)
        {
            var go = Instantiate(moreHistoryStatisticsItemPrefab, moreHistoryStatisticsContainer);
            var item = go.GetComponent<MoreReferralItem>();
            // Each row gets its zero-based position in the filtered list and a reference back to
            // this table.
            item.Setup(list[i], i, this);
        }
    }

    public void OnReturnFromHistoryStatisticsClicked()
    {
        playerPanels.SetActive(true);
        profilesPanel.SetActive(true);
        moreHistoryStatisticsPanel.SetActive(false);
    }

    public void OnGenerateReferralButtonClicked()
    {
        var profile = ProfileService.GetCachedProfile();

        if (profile == null)
        {
            Debug.LogError("Profile is null.");
            return;
        }

        // Builds the referral link from referralId, copies it to the system clipboard and shows a
        // localized notification; an empty referralId only logs an error.
        if (!string.IsNullOrEmpty(profile.referralId))
        {
            var textToCopy = $"https://game.example/?referral={profile.referralId}";
            GUIUtility.systemCopyBuffer = textToCopy;
            Debug.Log($"Copied address to clipboard: {textToCopy}");
            NotificationManager.ShowNotification(
                LocalizationManager.Instance.GetLocalizedValue("player-referral-button-copy-notification"));
            return;
        }

        Debug.LogError("Failed to generate referral code.");
    }

    private static string FormatBalance(decimal balance)
    {
        // Below 1000 shows up to two decimals (12.345 gives "12.35"); below a million shows
        // thousands with one decimal (1234.5 gives "1.2K"); larger values show millions (2500000
        // gives "2.5M").
        return balance switch
        {
            < 1000 => balance.ToString("0.##"),
            < 1000000 => (balance / 1000).ToString("0.#") + "K",
            _ => (balance / 1000000).ToString("0.#") + "M"
        };
    }

    private static IEnumerator FadeIn(CanvasGroup group, float duration)
    {
        // Raises alpha in proportion to elapsed time once per frame; a duration of zero or less
        // skips the loop.
        var elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            group.alpha = elapsedTime / duration;
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // Sets the final alpha to exactly 1, since the last loop step stops just short of it.
        group.alpha = 1f;
    }
}
