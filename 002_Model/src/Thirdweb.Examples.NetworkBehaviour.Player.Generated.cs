using Mirror;
using UnityEngine;
using Model;

public partial class Player : NetworkBehaviour
{
    protected static void InvokeUserCode_CmdExitDiscardPanel(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdExitDiscardPanel called on client.");
            return;
        }
        ((Player)obj).UserCode_CmdExitDiscardPanel();
    }

    protected void UserCode_CmdDissolveMultipleCards__Int32Array(int[] cardIndexes)
    {
        _localMatchManager.DissolveMultipleOpponentCards(cardIndexes);
    }

    protected static void InvokeUserCode_CmdDissolveMultipleCards__Int32Array(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdDissolveMultipleCards called on client.");
            return;
        }
        ((Player)obj).UserCode_CmdDissolveMultipleCards__Int32Array(GeneratedNetworkCode._Read_Int32Array(reader));
    }

    protected void UserCode_RpcSwitchClient()
    {
        if (base.isLocalPlayer && (bool)MatchLoader.Instance)
        {
            StartCoroutine(MatchLoader.Instance.ForceSwitchAddressable());
        }
    }

    protected static void InvokeUserCode_RpcSwitchClient(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSwitchClient called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcSwitchClient();
        }
    }

    protected void UserCode_RpcSetSyncHookMatch()
    {
        if (base.isLocalPlayer)
        {
            TableCards.Callback -= OnTableCardsChanged;
            HandCards.Callback -= OnHandCardsChanged;
            TableCards.Callback += OnTableCardsChanged;
            HandCards.Callback += OnHandCardsChanged;
        }
    }

    protected static void InvokeUserCode_RpcSetSyncHookMatch(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSetSyncHookMatch called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcSetSyncHookMatch();
        }
    }

    protected void UserCode_TargetUpdateUIAfterSync()
    {
        if (GameStatsUIManager.Instance != null)
        {
            GameStatsUIManager.Instance.InitializeStats();
        }
    }

    protected static void InvokeUserCode_TargetUpdateUIAfterSync(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetUpdateUIAfterSync called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetUpdateUIAfterSync();
        }
    }

    protected void UserCode_RpcSetMatch__Match(Match match)
    {
        if (base.isLocalPlayer)
        {
            NetworkcurrentMatch = match;
        }
    }

    protected static void InvokeUserCode_RpcSetMatch__Match(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSetMatch called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcSetMatch__Match(GeneratedNetworkCode._Read_Match(reader));
        }
    }

    protected static void InvokeUserCode_RpcUpdateStatistics(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateStatistics called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcUpdateStatistics();
        }
    }

    protected void UserCode_RpcClearStatistics()
    {
        if (base.isLocalPlayer)
        {
            NetworkwalletName = string.Empty;
            NetworkdomainWallet = string.Empty;
            Thirdweb.Examples.AmberManager.Instance?.CleanAmber();
        }
    }

    protected static void InvokeUserCode_RpcClearStatistics(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcClearStatistics called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcClearStatistics();
        }
    }

    protected void UserCode_RpcFindOrCreateFreeMatch()
    {
        if (base.isLocalPlayer)
        {
            CreateMatchLogic.Instance?.StartFindOrCreateFreeMatch();
        }
    }

    protected static void InvokeUserCode_RpcFindOrCreateFreeMatch(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcFindOrCreateFreeMatch called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcFindOrCreateFreeMatch();
        }
    }

    protected void UserCode_RpcBeginGamePanel__List(System.Collections.Generic.List<PlayerRequest> playerRequests)
    {
        if (base.isLocalPlayer)
        {
            if (playerRequests.Count > 0)
            {
                DialogManager.Instance?.ShowRequestGamePanel(playerRequests);
                return;
            }
            DialogManager.Instance?.HideRequestGamePanel();
        }
    }

    protected static void InvokeUserCode_RpcBeginGamePanel__List(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcBeginGamePanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcBeginGamePanel__List(GeneratedNetworkCode._Read_PlayerRequestList(reader));
        }
    }

    protected void UserCode_RpcBeginWaitingPlayerTimer()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.ShowGameLosePlayerTimerPanel();
        }
    }

    protected static void InvokeUserCode_RpcBeginWaitingPlayerTimer(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcBeginWaitingPlayerTimer called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcBeginWaitingPlayerTimer();
        }
    }

    protected void UserCode_RpcBeginWaitingGamePanel()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.ShowWaitingGamePanel();
        }
    }

    protected static void InvokeUserCode_RpcBeginWaitingGamePanel(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcBeginWaitingGamePanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcBeginWaitingGamePanel();
        }
    }

    protected void UserCode_RpcTimeoutCancelJoinRequest()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
        }
    }

    protected static void InvokeUserCode_RpcTimeoutCancelJoinRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcTimeoutCancelJoinRequest called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcTimeoutCancelJoinRequest();
        }
    }

    protected void UserCode_RpcCancelJoinRequest()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-canceled-request"));
        }
    }

    protected static void InvokeUserCode_RpcCancelJoinRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcCancelJoinRequest called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcCancelJoinRequest();
        }
    }

    protected void UserCode_RpcNotificationRequest__String(string message)
    {
        if (base.isLocalPlayer)
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(message));
        }
    }

    protected static void InvokeUserCode_RpcNotificationRequest__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcNotificationRequest called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcNotificationRequest__String(reader.ReadString());
        }
    }

    protected void UserCode_RpcCancelPlayerRequest()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
        }
    }

    protected static void InvokeUserCode_RpcCancelPlayerRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcCancelPlayerRequest called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcCancelPlayerRequest();
        }
    }

    protected void UserCode_RpcJoinGame__String__String(string matchId, string betAmount)
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
            DialogManager.Instance?.ShowJoinGamePanel(matchId, betAmount);
        }
    }

    protected static void InvokeUserCode_RpcJoinGame__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcJoinGame called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcJoinGame__String__String(reader.ReadString(), reader.ReadString());
        }
    }

    protected void UserCode_TargetLoadGameScene()
    {
        DialogManager.Instance?.HideAllPanels();
        DialogManager.Instance?.HideUtilityThirdWeb();
        if (MatchLoader.Instance != null)
        {
            StartCoroutine(MatchLoader.Instance.LoadGameAfterConnection());
        }
    }

    protected static void InvokeUserCode_TargetLoadGameScene(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetLoadGameScene called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetLoadGameScene();
        }
    }

    protected void UserCode_TargetLoadingScene()
    {
        DialogManager.Instance?.HideAllPanels();
        DialogManager.Instance?.HideUtilityThirdWeb();
        CreateMatchLogic.Instance?.SetupDisable();
        if (MatchLoader.Instance != null)
        {
            StartCoroutine(MatchLoader.Instance.LoadViaLoadingThenGame());
        }
    }

    protected static void InvokeUserCode_TargetLoadingScene(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetLoadingScene called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetLoadingScene();
        }
    }

    protected void UserCode_RpcShowGameOutcome__String(string outcome)
    {
        if (!base.isLocalPlayer)
        {
            return;
        }
        choicePanel.SetActive(value: false);
        DialogManager.Instance?.HideStoneGamePanel();
        if (!(GameCardUIManager.Instance == null))
        {
            GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = false;
            GameCardUIManager.Instance.handCanvas.blocksRaycasts = true;
            GameCardUIManager.Instance.SetupDiscardPanel(state: false);
            if (!(GameStatsUIManager.Instance == null))
            {
                GameStatsUIManager.Instance?.ShowGameOutcome(outcome);
            }
        }
    }

    protected static void InvokeUserCode_RpcShowGameOutcome__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcShowGameOutcome called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcShowGameOutcome__String(reader.ReadString());
        }
    }

    protected void UserCode_RpcSpectatorShowGameOutcome__PlayerType(PlayerType winner)
    {
        if (base.isLocalPlayer && !(spectatorMatch == null))
        {
            SpectatorStatsUiManager.Instance?.ShowMatchResult(winner);
        }
    }

    protected static void InvokeUserCode_RpcSpectatorShowGameOutcome__PlayerType(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSpectatorShowGameOutcome called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcSpectatorShowGameOutcome__PlayerType(GeneratedNetworkCode._Read_PlayerType(reader));
        }
    }

    protected void UserCode_RpcUpdateLocalWallet__String(string wallet)
    {
        if (!base.isLocalPlayer)
        {
            return;
        }
        if (GameStatsUIManager.Instance == null)
        {
            return;
        }
        GameStatsUIManager.Instance.UpdateLocalWallet(wallet);
    }

    protected static void InvokeUserCode_RpcUpdateLocalWallet__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateLocalWallet called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcUpdateLocalWallet__String(reader.ReadString());
        }
    }

    protected void UserCode_RpcUpdateOpponentWallet__String(string wallet)
    {
        if (!base.isLocalPlayer)
        {
            return;
        }
        if (GameStatsUIManager.Instance == null)
        {
            return;
        }
        GameStatsUIManager.Instance.UpdateOpponentWallet(wallet);
    }

    protected static void InvokeUserCode_RpcUpdateOpponentWallet__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateOpponentWallet called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcUpdateOpponentWallet__String(reader.ReadString());
        }
    }

    protected void UserCode_TargetSetDiscardPanel__Int32(int cardValue)
    {
        string message = LocalizationManager.Instance.GetLocalizedValue("game-discard-title") + ": " + cardValue;
        if (GameCardUIManager.Instance == null)
        {
            return;
        }
        GameCardUIManager.Instance.SetupDiscardValueText(message, cardValue);
        GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = true;
        GameCardUIManager.Instance.handCanvas.blocksRaycasts = false;
        GameCardUIManager.Instance.BeginDiscardSelection(cardValue);
    }

    protected static void InvokeUserCode_TargetSetDiscardPanel__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetSetDiscardPanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetSetDiscardPanel__Int32((int)reader.ReadVarInt());
        }
    }

    protected void UserCode_TargetChangeCardDiscardValue__Int32(int cardValue)
    {
        string message = LocalizationManager.Instance.GetLocalizedValue("game-discard-title") + ": " + cardValue;
        if (GameCardUIManager.Instance == null)
        {
            return;
        }
        GameCardUIManager.Instance.SetupDiscardValueText(message, cardValue);
        if (cardValue == 0)
        {
            // done selecting
            CmdExitDiscardPanel();
        }
    }

    protected static void InvokeUserCode_TargetChangeCardDiscardValue__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetChangeCardDiscardValue called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetChangeCardDiscardValue__Int32((int)reader.ReadVarInt());
        }
    }

    protected void UserCode_TargetExitDiscardPanel()
    {
        if (GameCardUIManager.Instance == null)
        {
            return;
        }
        GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = false;
        GameCardUIManager.Instance.handCanvas.blocksRaycasts = true;
        GameCardUIManager.Instance.SetupDiscardPanel(state: false);
    }

    protected static void InvokeUserCode_TargetExitDiscardPanel(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetExitDiscardPanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetExitDiscardPanel();
        }
    }

    protected void UserCode_TargetVersionMismatch()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.ShowVersionMissMatchPanel();
        }
    }

    protected static void InvokeUserCode_TargetVersionMismatch(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetVersionMismatch called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetVersionMismatch();
        }
    }

    protected void UserCode_TargetMaintenanceWork()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.ShowMaintenanceWorkPanel();
        }
    }

    protected static void InvokeUserCode_TargetMaintenanceWork(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetMaintenanceWork called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetMaintenanceWork();
        }
    }

    protected void UserCode_RpcSetToken__String(string token)
    {
        if (base.isLocalPlayer)
        {
            NetworkfirebaseToken = token;
        }
    }

    protected static void InvokeUserCode_RpcSetToken__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSetToken called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcSetToken__String(reader.ReadString());
        }
    }

    protected void UserCode_RpcUpdateMatchList__List(System.Collections.Generic.List<Match> matches)
    {
        if (base.isLocalPlayer)
        {
            MatchTableManager.Instance?.UpdateMatchTable(matches);
        }
    }

    protected static void InvokeUserCode_RpcUpdateMatchList__List(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateMatchList called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcUpdateMatchList__List(GeneratedNetworkCode._Read_MatchList(reader));
        }
    }

    protected void UserCode_CmdSendPlayerChoice__Int32(int index)
    {
        _localMatchManager.PrepareMatch(walletName, index);
    }

    protected static void InvokeUserCode_CmdSendPlayerChoice__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSendPlayerChoice called on client.");
            return;
        }
        ((Player)obj).UserCode_CmdSendPlayerChoice__Int32((int)reader.ReadVarInt());
    }

    protected void UserCode_RpcHiddenStonePanel()
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.HideStoneGamePanel();
        }
    }

    protected static void InvokeUserCode_RpcHiddenStonePanel(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcHiddenStonePanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcHiddenStonePanel();
        }
    }

    protected void UserCode_TargetShowStonePanel__Int32__Int32(int stoneTime, int choiceState)
    {
        if (base.isLocalPlayer)
        {
            DialogManager.Instance?.ShowStoneGamePanel(stoneTime, choiceState);
        }
    }

    protected static void InvokeUserCode_TargetShowStonePanel__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetShowStonePanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_TargetShowStonePanel__Int32__Int32((int)reader.ReadVarInt(), (int)reader.ReadVarInt());
        }
    }

    protected void UserCode_RpcReloadStonePanel__Int32(int stoneTime)
    {
        if (base.isLocalPlayer)
        {
            StoneGame.Instance?.ReloadChoose(stoneTime);
        }
    }

    protected static void InvokeUserCode_RpcReloadStonePanel__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcReloadStonePanel called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcReloadStonePanel__Int32((int)reader.ReadVarInt());
        }
    }

    protected void UserCode_CmdHighlightOpponentCard__Int32(int cardIndex)
    {
        RpcHighlightOpponentCard(cardIndex);
    }

    protected static void InvokeUserCode_CmdHighlightOpponentCard__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdHighlightOpponentCard called on client.");
            return;
        }
        ((Player)obj).UserCode_CmdHighlightOpponentCard__Int32((int)reader.ReadVarInt());
    }

    protected void UserCode_RpcHighlightOpponentCard__Int32(int cardIndex)
    {
        if (!base.isLocalPlayer)
        {
            if (!(GameCardUIManager.Instance == null))
            {
                GameCardUIManager.Instance.HighlightOpponentCard(cardIndex);
            }
        }
    }

    protected static void InvokeUserCode_RpcHighlightOpponentCard__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcHighlightOpponentCard called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcHighlightOpponentCard__Int32((int)reader.ReadVarInt());
        }
    }

    protected void UserCode_CmdHighlightOpponentCardDisable()
    {
        RpcHighlightOpponentCardDisable();
    }

    protected static void InvokeUserCode_CmdHighlightOpponentCardDisable(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdHighlightOpponentCardDisable called on client.");
            return;
        }
        ((Player)obj).UserCode_CmdHighlightOpponentCardDisable();
    }

    protected void UserCode_RpcHighlightOpponentCardDisable()
    {
        if (!base.isLocalPlayer)
        {
            if (!(GameCardUIManager.Instance == null))
            {
                GameCardUIManager.Instance.ResetHighlight();
            }
        }
    }

    protected static void InvokeUserCode_RpcHighlightOpponentCardDisable(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcHighlightOpponentCardDisable called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcHighlightOpponentCardDisable();
        }
    }

    protected void UserCode_RpcUpdateDeckCount__Int32(int count)
    {
        if (base.isLocalPlayer)
        {
            GameCardUIManager.Instance?.UpdateDeckCount(count);
        }
    }

    protected static void InvokeUserCode_RpcUpdateDeckCount__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateDeckCount called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcUpdateDeckCount__Int32((int)reader.ReadVarInt());
        }
    }

    protected void UserCode_RpcUpdateMatchBet__Int32(int bet)
    {
        if (base.isLocalPlayer)
        {
            GameCardUIManager.Instance?.UpdateBet(bet);
        }
    }

    protected static void InvokeUserCode_RpcUpdateMatchBet__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcUpdateMatchBet called on server.");
        }
        else
        {
            ((Player)obj).UserCode_RpcUpdateMatchBet__Int32((int)reader.ReadVarInt());
        }
    }

    protected void UserCode_CmdPlaceLocalCardOnTable__String(string cardId)
    {
        _localMatchManager.PlaceLocalCardOnTable(cardId);
    }

    protected static void InvokeUserCode_CmdPlaceLocalCardOnTable__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdPlaceLocalCardOnTable called on client.");
            return;
        }
        ((Player)obj).UserCode_CmdPlaceLocalCardOnTable__String(reader.ReadString());
    }
}
