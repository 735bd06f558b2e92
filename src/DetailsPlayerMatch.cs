/*
 * Single-player version of the details panel. It loads one wallet's selected castle and win, draw
 * and loss totals in parallel, fills the texts, shows that castle and puts the opponent slot in
 * the Offline state. A loaded flag decides whether the castles panel and join button return after
 * loading.
 */
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;
using Thirdweb.Examples.Scripts.Utils;

public class DetailsPlayerMatch : MonoBehaviour
{
    [Header("UI Elements")]
    [SerializeField]
    private GameObject castlesPanel;

    [SerializeField]
    private GameObject loadingPanel;

    [SerializeField]
    private TextMeshProUGUI playerWalletText;

    [SerializeField]
    private TextMeshProUGUI opponentWalletText;

    [SerializeField]
    public Button joinMatchButton;

    [Header("Player Statistics")]
    [SerializeField]
    private TextMeshProUGUI playerWinText;

    [SerializeField]
    private TextMeshProUGUI playerDrawText;

    [SerializeField]
    private TextMeshProUGUI playerLostText;

    private void Awake()
    {
        castlesPanel.SetActive(false);
        loadingPanel.SetActive(true);
    }

    public async Task LoadPlayerData(string matchID, System.Collections.Generic.List<WalletEntry> data)
    {
        if (string.IsNullOrEmpty(matchID))
            return;

        var loaded = false;
        try
        {
            loadingPanel.SetActive(true);
            joinMatchButton.interactable = false;

            // Indexing inside the try means a null or empty list throws into the catch, leaving
            // loaded false and the join button disabled.
            var player = data[0];
            var playerWallet = player.walletName;

            // Only the creator exists yet, so the null address stands in for the opponent's
            // wallet.
            var castlesDataTask = ProfileService.GetSelectedCastlesAsync(playerWallet, GameConstants.Web3.NullAddress);
            var creatorWinsTask = BattleContractService.GetTotalGamesWin(playerWallet);
            var creatorDrawsTask = BattleContractService.GetTotalGamesDrawn(playerWallet);
            var creatorLostTask = BattleContractService.GetTotalGamesLost(playerWallet);

            await Task.WhenAll(castlesDataTask, creatorWinsTask, creatorDrawsTask, creatorLostTask);

            var castlesData = castlesDataTask.Result;

            if (castlesData != null)
            {
                // Without a domain name, the wallet is always shortened, with no "0x" prefix check
                // as in DetailsGameMatch.
                playerWalletText.text = !string.IsNullOrEmpty(player.domainName)
                    ? player.domainName
                    : ShortenAddress.Format(player.walletName);

                playerWinText.text = creatorWinsTask.Result.ToString();
                playerDrawText.text = creatorDrawsTask.Result.ToString();
                playerLostText.text = creatorLostTask.Result.ToString();

                SpectatorCastleBattleManager.Instance.ShowPlayerCastle(castlesData.playerCastle);
                // The Offline enum value is passed as the castle ID for the empty opponent slot.
                SpectatorCastleBattleManager.Instance.ShowOpponentCastle((int)CastleState.Offline);
                loaded = true;
            }
            else
            {
                Debug.LogError("Failed to load match data");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error loading match data: {ex.Message}");
        }
        finally
        {
            if(loadingPanel)
                loadingPanel.SetActive(false);
            // the panel may have been closed while loading; a failed load offers no join
            if(castlesPanel)
                castlesPanel.SetActive(loaded);
            if(joinMatchButton)
                joinMatchButton.interactable = loaded;
        }
    }

    public void ClosePrefab()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// Clears every listener, including any attached by the code that opened this panel.
    /// </summary>
    private void OnDestroy()
    {
        joinMatchButton.onClick.RemoveAllListeners();
    }
}
