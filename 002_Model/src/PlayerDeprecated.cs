using System.Linq;
using DG.Tweening;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using Model;

public partial class Player : NetworkBehaviour
{
    [ClientRpc]
    private void RpcAnimateSpectatorPlayerCardPlay(int handIndex)
    {
        if (!isLocalPlayer) return;
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.AnimatePlayerCardPlay(handIndex);
    }

    [ClientRpc]
    private void RpcSpawnSpectatorOpponentHand(int countCards)
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.SpawnOpponentCard(countCards);
    }

    [ClientRpc] private void RpcSpawnSpectatorPlayerHand(int countCards)
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.SpawnPlayerCard(countCards);
    }
    [Command]
    private void CmdRegisterSpectatorToMatch(string matchId)
    {
        if (currentMatch != null && currentMatch.matchFull)
        {
            return; // Game must not be full
        }
        RegisterSpectatorToMatch(matchId);
    }
    [ClientRpc]
    private void RpcSetSyncHookSpectatorMatch()
    {
        if (!isLocalPlayer) return;
        SpectatorTableCards.Callback -= OnSpectatorTableCardsChanged;
        SpectatorTableCards.Callback += OnSpectatorTableCardsChanged; 
    }
    [TargetRpc]
    private void TargetUpdateUIAfterSpectatorSync()
    {
        if (SpectatorStatsUiManager.Instance != null) {
            SpectatorStatsUiManager.Instance.InitializeStats();
        }
    }
    [TargetRpc]
    private void TargetLoadingSpectatorScene(MatchType matchType)
    {
        DialogManager.Instance?.HideAllPanels();
        DialogManager.Instance?.HideUtilityThirdWeb();
        if (MatchLoader.Instance)
            StartCoroutine(MatchLoader.Instance.LoadSpectatorReplacingCurrent(matchType));
    }
    
 
    [ClientRpc] private void RpcUpdateSpectatorPlayerWallet(string wallet)
    {
        if (!isLocalPlayer)
            return;
        if(!SpectatorStatsUiManager.Instance) return;

        _bottomWallet = wallet;
        SpectatorStatsUiManager.Instance.UpdateLocalWallet(wallet);
    }

    [ClientRpc] private void RpcUpdateSpectatorOpponentWallet(string wallet)
    {
        if (!isLocalPlayer)
            return;
        if(!SpectatorStatsUiManager.Instance) return;

        _topWallet = wallet;
        SpectatorStatsUiManager.Instance.UpdateOpponentWallet(wallet);
    }

    [ClientRpc]
    private void RpcUpdateSpectatorDeckCount(int count)
    {
        if (!isLocalPlayer)
            return;
        SpectatorCardUIManager.Instance?.UpdateDeckCount(count);
    }

    [ClientRpc]
    private void RpcUpdateSpectatorMatchBet(int bet)
    {
        if (!isLocalPlayer)
            return;
        SpectatorCardUIManager.Instance?.UpdateBet(bet);
    }
    
    [ClientRpc]
    private void RpcRemoveSpectatorPlayerCardDissolve(int cardIndex)
    {
        if (!isLocalPlayer) return;
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemovePlayerCurrentCardDissolve(cardIndex);
    }
    
    [ClientRpc]
    private void RpcRemoveSpectatorOpponentCardDissolve(int cardIndex)
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemoveOpponentCurrentCardDissolve(cardIndex);
    }
    
    [ClientRpc] private void RpcRemoveSpectatorCardFromPlayerHandAll()
    {
        
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemoveCardPlayerAllSpell();
    }
    [ClientRpc] private void RpcRemoveSpectatorCardFromOpponentHandAll()
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemoveCardOpponentAllSpell();
    }
    
    [ClientRpc] private void RpcAnimateOpponentCardPlay(int index)
    {
        if (!isLocalPlayer) return;
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.AnimateOpponentCardPlay(index);
    }
    [ClientRpc]
    private void RpcRemoveOpponentCardDissolve(int cardIndex)
    {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.RemoveOpponentCurrentCardDissolve(cardIndex);
    }
    [ClientRpc] private void RpcRemoveCardFromOpponentHandAll() {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.RemoveCardOpponentAllSpell();
    }

    [ClientRpc] private void RpcUpdateOpponentHand(int countCards) {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.SpawnOpponentCard(countCards);
    }
    [ClientRpc] private void RpcUpdateOpponentHandInstant(int countCards) {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.SpawnOpponentCardsInstant(countCards);
    }

    [Command]
    public void CmdDropLocalCard(string cardId)
    {
        _localMatchManager.DropLocalCard(walletName, cardId);
    }

    [TargetRpc]
    private void TargetInitHand(string[] cards)
    {
        GameCardUIManager.Instance.RemoveCardLocalAll(); // prevent duplicates
        GameCardUIManager.Instance.SpawnPlayerCardsInstant(cards.ToList());

        _addsRemaining = cards.Length;
        _ignoreOneClear = true;

        pendingCards.Clear();
        isAddingCards = false;
    }



    [Command] private void CmdReconnectAfterConnection(string walletAddress)
    {
        ReconnectAfterConnectionAsync(walletAddress);
    }

    [ClientRpc] private void RpcOnStartLobby()
    {
        if (!isLocalPlayer)
            return;
        if (MatchLoader.Instance != null)
            StartCoroutine(MatchLoader.Instance.LoadLobbyReplacingCurrent());
    }
    
    [Command] private void CmdOnStartLobby()
    {
        MatchMaker.Instance?.ReconnectToToLobby(this, connectionToClient);
    }


    [Command] private void CmdHandleDisconnectConnection()
    {
        NetworkguestAccount = false;
        MatchMaker.Instance?.DisconnectFromMatch(walletName, this);
    }

    [Command] private void CmdSetupGuestAccount(bool status)
    {
        NetworkguestAccount = status;
    }


    [Command] private void CmdStartSpectatorSyncAllData()
    {
        _localMatchManager.StartSpectatorSyncAllData(connectionToClient);
    }

    #region Find Or Create Match

    [Command] private void CmdJoinRequest(string matchId)
    {
        MatchMaker.Instance?.PlayerSendJoinRequest(matchId, this, connectionToClient);
    }

    [Command] private void CmdFindOrCreateFreeMatch()
    {
        MatchMaker.Instance?.CreateFreeMatch(this);
    }

    #endregion

    #region Play Turns

    [Command] public void CmdSkipTurn()
    {
        _localMatchManager.ManualSkipTurn(this);
    }

    #endregion


    #region Match Logic

    [Command] public void CmdSetToken(string token)
    {
        NetworkfirebaseToken = token;
        RpcSetToken(token);
    }

    [Command] public void CmdSetCastleSkin(int castleId)
    {
        NetworkmyCastle = (CastleState)castleId;
        NetworkhasSyncedCastle = true;
    }

    [Command] private void CmdCreateAgentMatch()
    {
        MatchMaker.Instance?.StartMatchForAgent(walletName, domainWallet);
    }

    [Command] private void CmdCancelFreeMatch()
    {
        MatchMaker.Instance?.CancelFreeMatch(this);
    }

    [Command] private void CmdCancelPlayerRequest()
    {
        MatchMaker.Instance?.CancelPlayerRequest(this);
    }

    [Command] private void CmdCancelConfirmedRequest()
    {
        MatchMaker.Instance?.CancelConfirmedRequest(this);
    }

    [Command] private void CmdUpdateLocalUiTable()
    {
        MatchMaker.Instance?.UpdateLocalTableUI(this);
    }

    [Command] private void CmdSurrenderTheMatch()
    {
        if (!isServer) return;
        
        if (_localMatchManager == null)
        {
            Debug.LogWarning("[Player] _localMatchManager is null in CmdSurrenderTheMatch for " + walletName);
            return;
        }
        _localMatchManager.SurrenderTheMatch(walletName);
        
    }

    #endregion

    #region Matchmaker

    [Command] private void CmdAcceptJoinRequest(PlayerRequest playerRequest)
    {
        MatchMaker.Instance?.AcceptJoinRequest(playerRequest);
    }

    [Command] private void CmdCancelJoinRequest(PlayerRequest playerRequest)
    {
        MatchMaker.Instance?.CancelJoinRequest(playerRequest);
    }

    #endregion

    #region Sync Methods

    [Command] private void CmdStartSyncAllData()
    {
        _localMatchManager.StartSyncAllData(walletName);
    }

    #endregion


    #region Discard Panel

    [Command]
    private void CmdExitDiscardPanel()
    {
        _localMatchManager.CheckSkipTurn();
        TargetExitDiscardPanel();
    }

    #endregion
}
