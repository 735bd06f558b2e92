/*
 * Fills a spectator match-details panel for two wallets. LoadMatchData starts the selected-castle
 * lookup and six win, draw and loss contract queries at once and waits for all of them. It then
 * writes names and counts and asks SpectatorCastleBattleManager to show both castles. The loading
 * panel is visible from Awake until a load finishes, and the start button stays disabled during
 * loading. ClosePrefab destroys the panel, and OnDestroy strips the button's click listeners.
 */
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class DetailsGameMatch : MonoBehaviour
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
    public Button spectatorStartMatchButton;

    [Header("Player Statistics")]
    [SerializeField]
    private TextMeshProUGUI playerWinText;

    [SerializeField]
    private TextMeshProUGUI playerDrawText;

    [SerializeField]
    private TextMeshProUGUI playerLostText;

    [Header("Opponent Statistics")]
    [SerializeField]
    private TextMeshProUGUI opponentWinText;

    [SerializeField]
    private TextMeshProUGUI opponentDrawText;

    [SerializeField]
    private TextMeshProUGUI opponentLostText;

    private void Awake()
    {
        castlesPanel.SetActive(false);
        loadingPanel.SetActive(true);
    }

    public async Task LoadMatchData(string matchID, System.Collections.Generic.List<WalletEntry> data)
    {
        // Index 0 is treated as the player and index 1 as the opponent. An early return here
        // leaves the loading panel on and the castles panel hidden.
        if (string.IsNullOrEmpty(matchID) || data == null || data.Count < 2)
            return;
        
        var playerData = data[0];
        var opponentData = data[1];

        try
        {
            loadingPanel.SetActive(true);
            spectatorStartMatchButton.interactable = false;

            var playerWallet = playerData.walletName;
            var opponentWallet = opponentData.walletName;

            var castlesDataTask = ProfileService.GetSelectedCastlesAsync(playerWallet, opponentWallet);
            var creatorWinsTask = BattleContractService.GetTotalGamesWin(playerWallet);
            var creatorDrawsTask = BattleContractService.GetTotalGamesDrawn(playerWallet);
            var creatorLostTask = BattleContractService.GetTotalGamesLost(playerWallet);
            var opponentWinsTask = BattleContractService.GetTotalGamesWin(opponentWallet);
            var opponentDrawsTask = BattleContractService.GetTotalGamesDrawn(opponentWallet);
            var opponentLostTask = BattleContractService.GetTotalGamesLost(opponentWallet);

            // WhenAll throws if any of the seven tasks faults, so one failed query skips every UI
            // update and lands in the catch below.
            await Task.WhenAll(
                castlesDataTask,
                creatorWinsTask,
                creatorDrawsTask,
                creatorLostTask,
                opponentWinsTask,
                opponentDrawsTask,
                opponentLostTask
            );

            // All tasks have completed at this point, so reading Result does not block.
            var castlesData = castlesDataTask.Result;

            if (castlesData != null)
            {
                // Name choice: the domain name if present; otherwise the wallet is shortened when
                // it starts with "0x" and shown raw when it does not.
                playerWalletText.text = !string.IsNullOrEmpty(playerData.domainName)
                    ? playerData.domainName
                    : playerData.walletName.StartsWith("0x")
                        ? ShortenAddress.Format(playerData.walletName)
                        : playerData.walletName;

                opponentWalletText.text = !string.IsNullOrEmpty(opponentData.domainName)
                    ? opponentData.domainName
                    : opponentData.walletName.StartsWith("0x")
                        ? ShortenAddress.Format(opponentData.walletName)
                        : opponentData.walletName;

                playerWinText.text = creatorWinsTask.Result.ToString();
                playerDrawText.text = creatorDrawsTask.Result.ToString();
                playerLostText.text = creatorLostTask.Result.ToString();

                opponentWinText.text = opponentWinsTask.Result.ToString();
                opponentDrawText.text = opponentDrawsTask.Result.ToString();
                opponentLostText.text = opponentLostTask.Result.ToString();

                SpectatorCastleBattleManager.Instance.ShowPlayerCastle(castlesData.playerCastle);
                SpectatorCastleBattleManager.Instance.ShowOpponentCastle(castlesData.opponentCastle);

            }
            else
            {
                // With null castle data, the names and statistics keep whatever text the prefab
                // had.
                Debug.LogError("Failed to load match data");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error loading match data: {ex.Message}");
        }
        finally
        {
            // Runs after success, a null result or a caught exception alike, so the castles panel
            // and start button are enabled in every case.
            if(loadingPanel)
                loadingPanel.SetActive(false);
            castlesPanel.SetActive(true);
            spectatorStartMatchButton.interactable = true;
        }
    }

    public void ClosePrefab()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        spectatorStartMatchButton.onClick.RemoveAllListeners();
    }
}
