using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class MatchFreeRow : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI matchIDText; // Field to set match ID
    [SerializeField]
    private TextMeshProUGUI player1; // Field to set player 1 name
    [SerializeField]
    private TextMeshProUGUI bet; // Field to set bet amount
    [SerializeField]
    private Button showMoreFreeButton; // Button for showing match details
    [SerializeField]
    private GameObject showOnePlayerPrefab; // Prefab for showing player details
    private GameObject objectConnectToMatch; // Reference to the connected match object

    public void InitialTableFreeMatch(Match match)
    {  
        // Set match ID and player names based on the provided Match object
        matchIDText.text = "Free";
        player1.text = !string.IsNullOrEmpty(match.wallets[0].domainName)
            ? match.wallets[0].domainName
            : match.wallets[0].walletName.StartsWith("0x")
            ? ShortenAddress.Format(match.wallets[0].walletName)
            : match.wallets[0].walletName;

        bet.text = "0";

        showMoreFreeButton.onClick.AddListener(() => ShowDetailsGamePlayerPanel(match));
    }

    private void OnDestroy()
    {
        showMoreFreeButton.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Joins the free game by finding or creating a free match.
    /// </summary>
    private void JoinToFreeGame()
    {
        if (Player.LocalPlayer.walletName == string.Empty)
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(
                        "player-notification-connect-wallet"));
        }
        else
        {
            Player.LocalPlayer.CmdFindOrCreateFreeMatch();
        }
    }

    /// <summary>
    /// Shows the details game panel for a player, instantiating the prefab and setting the match data.
    /// </summary>
    /// <param name="match">The match to join or view.</param>
    private async void ShowDetailsGamePlayerPanel(Match match)
    {
        try
        {
            if (match.matchFinished || match.matchFull)
                return;

            objectConnectToMatch = Instantiate(
                showOnePlayerPrefab,
                UIManager.Instance.PanelUITransform,
                false
            );

            var panel = objectConnectToMatch.GetComponent<DetailsPlayerMatch>();

            await panel.LoadPlayerData(match.matchID, match.wallets);

            if (match.matchType != MatchType.Free)
            {
                panel.joinMatchButton.interactable = false;
                panel.joinMatchButton.onClick.RemoveAllListeners();
                panel.joinMatchButton.gameObject.SetActive(false);
                return;
            }

            panel.joinMatchButton.onClick.RemoveAllListeners();
            panel.joinMatchButton.onClick.AddListener(() =>
            {
                panel.joinMatchButton.interactable = false;
                JoinToFreeGame();
                Destroy(objectConnectToMatch);
            });
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error in ShowDetailsGameMatchPanel: {ex.Message}");

            if (objectConnectToMatch != null)
            {
                Destroy(objectConnectToMatch);
            }
        }
    }
}
