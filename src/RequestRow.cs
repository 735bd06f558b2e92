/*
 * A row in the join-request list that shows the requesting player's name and passes accept or
 * cancel clicks to the local player's network commands.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Model;

public class RequestRow : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI player;
    [SerializeField] private Button acceptButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private GameObject buttonText;
    [SerializeField] private GameObject imageLoading;
    /// <summary>
    /// Set on the first accept click and kept set, so later accept clicks on this row send nothing;
    /// cancel has no such guard.
    /// </summary>
    private bool inProgress;

    private void Awake()
    {
        buttonText.SetActive(true);
        imageLoading.SetActive(false);
    }

    public void InitialRequestPlayer(PlayerRequest playerRequest)
    {
        // Uses the domain name when present. Otherwise a wallet starting with 0x is shortened
        // through ShortenAddress.Format, and any other wallet is shown whole.
        player.text = !string.IsNullOrEmpty(playerRequest.domainName) ? playerRequest.domainName :
                               playerRequest.playerWallet.StartsWith("0x") ? ShortenAddress.Format(playerRequest.playerWallet) :
                               playerRequest.playerWallet;

        acceptButton.onClick.AddListener(() => ButtonAcceptJoinRequest(playerRequest));
        cancelButton.onClick.AddListener(() => ButtonCancelJoinRequest(playerRequest));
    }

    /// <summary>
    /// Drops the click listeners added in InitialRequestPlayer, which capture the request.
    /// </summary>
    private void OnDestroy()
    {
        acceptButton.onClick.RemoveAllListeners();
        cancelButton.onClick.RemoveAllListeners();
    }

    private void ButtonAcceptJoinRequest(PlayerRequest playerRequest)
    {
        if (inProgress)
        {
            return;
        }

        inProgress = true;
        buttonText.SetActive(false);
        imageLoading.SetActive(true);

        Player.LocalPlayer.CmdAcceptJoinRequest(playerRequest);
    }

    private void ButtonCancelJoinRequest(PlayerRequest playerRequest)
    {
        Player.LocalPlayer.CmdCancelJoinRequest(playerRequest);
    }
}
