/*
 * Fills one row of the match table from a Match and wires its buttons to the actions a viewer may
 * take. InitialTableMatch shows the first wallet's name, the bet and the id. It then picks the
 * visible buttons from three checks: whether the local player owns the match, whether a second
 * wallet has joined, and whether the match is finished. The spectator and join buttons open detail
 * panels built from prefabs under the UI panel root. Each panel's own button then registers a
 * spectator, or sends a join request after balance checks. Listeners added at setup are removed on
 * destroy, and the open panel is held in one shared field.
 */
using Thirdweb;
using Thirdweb.Examples;
using Thirdweb.Examples.Scripts.Smartcontract;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class MatchRow : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI matchIDText;
    [SerializeField] private TextMeshProUGUI player1;
    [SerializeField] private TextMeshProUGUI bet;
    [SerializeField] private Button joinSpectatorButton;
    [SerializeField] private Button joinButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private Button inMatchButton;
    [SerializeField] private Button finishedButton;
    [SerializeField] private GameObject showPlayersPrefab;
    [SerializeField] private GameObject showOnePlayerPrefab;
    /// <summary>
    /// Holds the details panel opened last, so button callbacks and the error path destroy that
    /// same panel.
    /// </summary>
    private GameObject objectConnectToMatch;

    public void InitialTableMatch(Match match)
    {
        matchIDText.text = match.matchType == MatchType.Free ? "Free" : match.matchID;
        // Label priority is a non-empty domain name first, then the address shortened when it
        // starts with "0x", then the raw wallet name. Only the first wallet is shown, the same one
        // the ownership check below uses.
        player1.text = !string.IsNullOrEmpty(match.wallets[0].domainName) ? match.wallets[0].domainName : match.wallets[0].walletName.StartsWith("0x") ? ShortenAddress.Format(match.wallets[0].walletName) : match.wallets[0].walletName;
        bet.text = match.bet;

        var isLocalPlayer = Player.LocalPlayer.walletName == match.wallets[0].walletName;
        // A match counts as started once it has two or more wallets. With one wallet the join or
        // cancel button can still show; with two both are hidden and the in-match button shows
        // unless the match is finished.
        var isMatchStarted = match.wallets.Count >= 2;
        var isMatchFinished = match.matchFinished;
        var isMatchFree = match.matchType == MatchType.Free;

        joinSpectatorButton.onClick.AddListener(() => { ShowDetailsGameMatchPanel(match); });
        joinButton.onClick.AddListener(() => { ShowDetailsGamePlayerPanel(match); });

        // Join is offered only on unfinished, unstarted paid matches owned by someone else. Cancel
        // below is the mirror case for the owner.
        joinButton.gameObject.SetActive(!isMatchFree && !isLocalPlayer && !isMatchStarted && !isMatchFinished);


        cancelButton.onClick.AddListener(() => CancelGameHandler(match.matchID));
        cancelButton.gameObject.SetActive(!isMatchFree && isLocalPlayer && !isMatchStarted && !isMatchFinished);

        inMatchButton.gameObject.SetActive(isMatchStarted && !isMatchFinished);
        finishedButton.gameObject.SetActive(isMatchFinished);
    }

    /// <summary>
    /// Clears the listeners added in InitialTableMatch, because each call to it adds new ones
    /// rather than replacing them.
    /// </summary>
    void OnDestroy()
    {
        joinSpectatorButton.onClick.RemoveAllListeners();
        joinButton.onClick.RemoveAllListeners();
        cancelButton.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Sends the join command only when three things hold: a wallet is connected, Amber covers the
    /// bet, and the native balance on chain 137 is nonzero. Otherwise a localized notice is shown.
    /// The bet string must parse as an int, or int.Parse throws.
    /// </summary>
    private async void JoinRequestToGame(string id, string localBet)
    {
        if (Player.LocalPlayer.walletName == string.Empty)
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-connect-wallet"));
            return;
        }

        var amberBalance = AmberManager.Instance.GetAmberBalance();
        var balanceOnPolygon = await ThirdwebExtensions.GetBalance(ThirdwebManager.Instance.GetActiveWallet(), 137);
        int parsedLocalBet = int.Parse(localBet);

        if (amberBalance >= parsedLocalBet && balanceOnPolygon != 0)
        {
            Player.LocalPlayer.CmdJoinRequest(id);
        }
        else
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-low-balance"));
        }
    }

    private void CancelGameHandler(string matchId)
    {
        CancelGame.Instance.CancelMatch(matchId);
        DialogManager.Instance.ShowCancelGamePanel();
    }

    /// <summary>
    /// Opens the spectator panel only for a full, unfinished match. The panel is instantiated
    /// before its data is awaited, so any exception logs and destroys the half-built panel.
    /// </summary>
    private async void ShowDetailsGameMatchPanel(Match match)
    {
        try
        {
            if (match.matchFinished == true || match.matchFull == false) { return; }
            
            objectConnectToMatch = Instantiate(showPlayersPrefab, UIManager.Instance.PanelUITransform, false);
            
            var panel = objectConnectToMatch.GetComponent<DetailsGameMatch>();
            await panel.LoadMatchData(match.matchID, match.wallets);

            // Old listeners are removed so one click registers the spectator once. The button is
            // disabled and the panel destroyed right after the command is sent.
            panel.spectatorStartMatchButton.onClick.RemoveAllListeners();
            panel.spectatorStartMatchButton.onClick.AddListener(() => { 
                panel.spectatorStartMatchButton.interactable = false;
                Player.LocalPlayer.CmdRegisterSpectatorToMatch(match.matchID);
                Destroy(objectConnectToMatch);
            });
            
            
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error in ShowDetailsGameMatchPanel: " + e.Message);
            if (objectConnectToMatch != null)
            {
                Destroy(objectConnectToMatch);
            }
        }
    }
        
    /// <summary>
    /// Counterpart for joining: only open, unfinished matches get the one-player panel. For free
    /// matches the join button is disabled and hidden, leaving the panel view-only.
    /// </summary>
    private async void ShowDetailsGamePlayerPanel(Match match)
    {
        try
        {
            if (match.matchFinished == true || match.matchFull == true) { return; }

            objectConnectToMatch = Instantiate(showOnePlayerPrefab, UIManager.Instance.PanelUITransform, false);
            var panel = objectConnectToMatch.GetComponent<DetailsPlayerMatch>();
            await panel.LoadPlayerData(match.matchID, match.wallets);

            if (match.matchType == MatchType.Free)
            {
                panel.joinMatchButton.interactable = false;
                panel.joinMatchButton.onClick.RemoveAllListeners();
                panel.joinMatchButton.gameObject.SetActive(false);
                return;
            }

            panel.joinMatchButton.onClick.RemoveAllListeners();
            // The button is disabled before the request so a second click cannot send it again.
            // The panel is destroyed at once while the async join check keeps running.
            panel.joinMatchButton.onClick.AddListener(() => { 
                panel.joinMatchButton.interactable = false;
                JoinRequestToGame(match.matchID, match.bet);
                Destroy(objectConnectToMatch);
            });
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error in ShowDetailsGameMatchPanel: " + e.Message);
            if (objectConnectToMatch != null)
            {
                Destroy(objectConnectToMatch);
            }
        }
    }
}
