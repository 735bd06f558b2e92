using Mirror;
using UnityEngine;
using UnityEngine.UI;

public partial class Player : NetworkBehaviour {
    [ClientRpc]
    void RpcRequestUserChoice(Ability ability) {
        if (!isLocalPlayer) {
            return;
        }

        // Set the button options
        // first one
        var localizedSubTitle = LocalizationManager.Instance.GetLocalizedValue(ability.choices[0].subtitle);
        buttonChooseRed.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[1].text = ability.choices[0].title + " " + localizedSubTitle;
        
        // second one
        localizedSubTitle = LocalizationManager.Instance.GetLocalizedValue(ability.choices[1].subtitle);
        buttonChooseGreen.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[1].text = ability.choices[1].title + " " + localizedSubTitle;
        
        // third one
        localizedSubTitle = LocalizationManager.Instance.GetLocalizedValue(ability.choices[2].subtitle);
        buttonChooseBlue.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[1].text = ability.choices[2].title + " " + localizedSubTitle;

        // Add the buttons listeners
        buttonChooseRed.onClick.RemoveAllListeners();
        buttonChooseGreen.onClick.RemoveAllListeners();
        buttonChooseBlue.onClick.RemoveAllListeners();

        buttonChooseRed.onClick.AddListener(() => OnChoiceMade(ability.choices[0]));
        buttonChooseGreen.onClick.AddListener(() => OnChoiceMade(ability.choices[1]));
        buttonChooseBlue.onClick.AddListener(() => OnChoiceMade(ability.choices[2]));

        choicePanel.SetActive(true);
    }

    [Command]
    void CmdOnChooseMade(Ability ability) {
        _localMatchManager.ChooseAbility(ability);
    }

    [ClientRpc]
    void RpcSetTurn(bool myTurn) {
        MyTurn = myTurn;
        if (!isLocalPlayer) {
            return;
        }

        choicePanel.gameObject.SetActive(false);
        if (GameStatsUIManager.Instance != null) {
            GameStatsUIManager.Instance.ChangeCurrentTurn(myTurn);
        }

        if (GameCardUIManager.Instance != null) {
            GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = false;
            GameCardUIManager.Instance.handCanvas.blocksRaycasts = true;
            GameCardUIManager.Instance.SetupDiscardPanel(false);
        }
    }

    [Command]
    void CmdLeaveSpectatorMatch() {
        // Reset spectator's fields
        spectatorMatch = null;
        NetworkspectatorMatchId = null;
        _bottomWallet = null;
        _topWallet = null;
        NetworkspectatorCount = 0;

        // Resets the network match
        ResetNetworkMatch();

        // Handle the disconnect in server-side
        _localMatchManager?.HandleSpectatorDisconnected(connectionToClient);

        // Tell this client to return to main scene
        TargetReturnToMainScene();
    }

    [TargetRpc]
    public void TargetReturnToMainScene() {
        // Differentiates clients and server
        if (!isLocalPlayer)
            return;

        // Set this to null moving to the main screen
        spectatorMatch = null;

        // Unload spectator scene and change to main screen. The main screen then will handle the spectator connection, setting a new match
        if (MatchLoader.Instance)
            StartCoroutine(MatchLoader.Instance.UnloadSpectatorAndLoadLobby());
    }

    /// <summary>
    /// Command used to send smile to opponents in the match
    /// </summary>
    /// <param name="index">Emote index</param>
    [Command]
    void CmdSendSmile(int index) {
        // Check if match is valid
        if (currentMatch == null || !currentMatch.inMatch) {
            return;
        }

        bool player;
        player = currentMatch.wallets[0].walletName == walletName;

        RpcReceiveSmile(index, player);
    }

    /// <summary>
    /// Receives smile sent by the command method for this and your opponent's clients
    /// </summary>
    /// <param name="index">Emote index</param>
    [ClientRpc]
    public void RpcReceiveSmile(int index, bool player) {
        if (isLocalPlayer) {
            if (currentMatch is {matchFull: true}) {
                GameCardUIManager.Instance?.SpawnSmilePlayerReceiver(index);
            }
        }
        else {
            // If match is valid and the match is full, then it's this player opponent receiving the emote
            if (currentMatch is {matchFull: true}) {
                GameCardUIManager.Instance?.SpawnSmileOpponentReceiver(index);
            }
        }

        //also, if there is a spectator, sends his it as well
        if (spectatorMatch != null && SpectatorCardUIManager.Instance) {
            SpectatorCardUIManager.Instance.SpawnSmileReceiver(index, player);
        }
    }

    /// <summary>
    /// Shows an achievement level up on the local player's client
    /// </summary>
    [ClientRpc]
    public void RpcAchievementLevelUp(string achievementName, int newLevel) {
        // Differentiates clients and server
        if (!isLocalPlayer)
            return;

        // Check if match is valid and the match is full
        if (currentMatch is {matchFull: true}) {
            GameCardUIManager.Instance?.AchievementLevelUp(achievementName, newLevel);
        }
    }

    [Command]
    void CmdCheckClientVersion(string clientVersion) {
        ServerCheckClientVersion(clientVersion);
    }
}
