using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mirror;
using Thirdweb;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Model;

public partial class Player : NetworkBehaviour
{
    //* ---------------------------------- SERVER RPC ---------------------------------- *//

    [ClientRpc]
    public void RpcUpdateSpectatorOpponentWallet(string wallet)
    {
        SpectatorUIManager.Instance.UpdateOpponentWallet(wallet);
    }

    [ClientRpc]
    public void RpcUpdateSpectatorDeckCount(int count)
    {
        SpectatorUIManager.Instance.UpdateDeckTotalCards(count);
    }

    [ClientRpc]
    public void RpcUpdateSpectatorMatchBet(int bet)
    {
        if (bet == 0)
        {
            SpectatorUIManager.Instance.ShowNoBetAmount();
        }
        else
        {
            SpectatorUIManager.Instance.HideNoBetAmount();
            SpectatorUIManager.Instance.UpdatePotAmount(bet);
        }
    }

    [ClientRpc]
    public void RpcRemoveSpectatorPlayerCardDissolve(int cardIndex)
    {
        SpectatorUIManager.Instance.PlayerCardPanel.PlayDissolveCard(cardIndex, null);
    }

    [ClientRpc]
    public void RpcRemoveSpectatorOpponentCardDissolve(int cardIndex)
    {
        SpectatorUIManager.Instance.OpponentCardPanel.PlayDissolveCard(cardIndex, null);
    }

    [ClientRpc]
    public void RpcRemoveSpectatorCardFromPlayerHandAll()
    {
        SpectatorUIManager.Instance?.ClearPlayerCardPanel();
    }

    [ClientRpc]
    public void RpcRemoveSpectatorCardFromOpponentHandAll()
    {
        SpectatorUIManager.Instance?.ClearOpponentCardPanel();
    }

    [ClientRpc]
    public void RpcAnimateOpponentCardPlay(int index)
    {
        GameCardUIManager.Instance.PlayAnimationOpponentCard(index);
    }


    [ClientRpc]
    public void RpcRemoveOpponentCardDissolve(int cardIndex)
    {
        if (GameCardUIManager.Instance.OpponentCardPanel.GetCardPanelById(cardIndex).AnimateCard.GetComponent<AnimateCard>().status
            != AnimateCard.CardStatus.Discard)
        {
            GameCardUIManager.Instance.OpponentCardPanel.PlayDissolveCard(cardIndex, () =>
            {
                GameCardUIManager.Instance.RemoveOpponentCard(cardIndex);
            });
        }
        else
        {
            GameCardUIManager.Instance.RemoveOpponentCard(cardIndex);
        }
    }

    [ClientRpc]
    public void RpcRemoveCardFromOpponentHandAll()
    {
        GameCardUIManager.Instance?.ClearOpponentCardPanel();
    }

    [ClientRpc]
    public void RpcUpdateOpponentHand(int countCards)
    {
        GameCardUIManager.Instance.SpawnOpponentCard(countCards);
    }

    [ClientRpc]
    public void RpcUpdateOpponentHandInstant(int countCards)
    {
        GameCardUIManager.Instance.SpawnOpponentInstantCard(countCards);
    }

    public void DropLocalCard(string cardId)
    {
        if (HandCards.Contains(cardId))
        {
            CmdDropLocalCard(cardId);
        }
        else
        {
            if (!GameCardUIManager.Instance) return;

            GameCardUIManager.Instance.PlacedLocalCardOnTable(cardId);
        }
    }

    //* ---------------------------------- SERVER CMD ---------------------------------- *//

    [Command]
    private void CmdDropLocalCard(string cardId)
    {
        gameMatch.GetComponent<MatchManager>().DropCard(cardId, this);
    }

    [TargetRpc]
    public void TargetInitHand(string[] cards)
    {
        pendingCards.AddRange(cards);

        if (!isAddingCards)
        {
            isAddingCards = true;
            StartCoroutine(WaitForAllCardsAdded());
        }
    }

    private IEnumerator WaitForAllCardsAdded()
    {

        yield return new WaitForSeconds(0.1f);


        if (_addsRemaining > 0)
        {
            pendingCards.Clear();
            isAddingCards = false;
            yield break;
        }


        if (pendingCards.Count > 0)
        {
            GameCardUIManager.Instance.SpawnPlayerCard(new List<string>(pendingCards));
            pendingCards.Clear();
        }

        isAddingCards = false;
    }


    [Command]
    private void CmdReconnectAfterConnection(string walletAddress)
    {
        if (gameMatch != null)
        {
            ReconnectAfterConnectionAsync(walletAddress);
        }
    }

    [Server]
    private async Task ReconnectAfterConnectionAsync(string walletAddress)
    {
        await gameMatch.GetComponent<MatchManager>().HandlePlayerReconnectingAfterConnectionAsync(gameObject, walletAddress);
    }

    [ClientRpc]
    public void RpcOnStartLobby()
    {
        if (isLocalPlayer)
        {
            _ = ThirdwebManager.Instance.InitSDK();

            Debug.Log("RpcOnStartLobby");

            if (!ServerConnectionManager.CheckVersionCatalog())
            {
                RpcNotificationRequest("Version mismatch. Please update your client.");
                return;
            }

            RemotePackController.Instance.ProcessPacksDataFromRemote();
            GameModeScreenUIManager.Instance.InitUI();

            LoadingUIManager.Instance.StartGameMainScene(() =>
            {
                IsLobby = true;
                CmdOnStartLobby();

                _ = GetComponent<CharacterManager>().Init();

                HomeUIManager.Instance.InitUI();
            });

        }
    }

    [Command]
    public void CmdOnStartLobby()
    {
        if (LobbyScreenManager.Instance)
        {
            LobbyScreenManager.Instance.InitUI();
        }

        OnStartLobby();

    }

    [Command]
    public void CmdHandleDisconnectConnection()
    {
        if (LobbyScreenManager.Instance && isLocalPlayer)
        {
            LoadingUIManager.Instance.DisabledLoadingGeneralPanel();
            LoadingUIManager.Instance.StartGameMainScene();
        }

        if (spectatorMatch != null)
        {
            _localMatchManager?.HandleSpectatorDisconnected(connectionToClient);
        }
    }

    [Command]
    public void CmdSetupGuestAccount(bool status)
    {
        IsGuestAccount = status;
    }


    [Server]
    public void SetMatchID(string matchID, MatchManager matchManager)
    {
        spectatorMatch = null;
        NetworkspectatorMatchId = null;
        _bottomWallet = null;
        _topWallet = null;
        NetworkspectatorCount = 0;

        _localMatchManager?.HandleSpectatorDisconnected(connectionToClient);

        _networkMatch.matchId = matchID.ToGuid();
        _localMatchManager = matchManager;
    }

    [Server]
    public void SetSpectatorSetMatchID(string matchID, MatchManager matchManager)
    {
        _networkMatch.matchId = matchID.ToGuid();
        _localMatchManager = matchManager;
    }

    [Command]
    public void CmdStartSpectatorSyncAllData()
    {
        if (matchID != Guid.Empty)
        {
            _localMatchManager.SpectatorSyncAllData(this);
        }
        else
        {
            return;
        }
    }

    [Command]
    public async void CmdJoinRequest(string matchId)
    {
        await ReferenceServerModal.Instance.ReconnectModal();

        GameObject gameMatch = ReferenceServerModal.Instance.CheckExistMatchById(matchId);

        if (gameMatch)
        {
            Match match = gameMatch.GetComponent<Match>();

            match.PlayerAddRequest(GetComponent<Player>());

            if (!HasBot)
                match.SendNotifyRequest();

            RpcBeginWaitingGamePanel();
        }
        else
        {
            await ReferenceServerModal.Instance.ClearMatchId();
            RpcNotificationRequest("Match not found or expired");
        }
    }

    [Command]
    public void CmdFindOrCreateFreeMatch()
    {
        if (gameMatch != null || ReferenceServerModal.Instance.Matches.Count == 0)
        {
            RpcFindOrCreateFreeMatch();
            return;
        }

        GameObject match = ReferenceServerModal.Instance.FindAvailableMatch();

        if (match != null && match.GetComponent<Match>().playerRequests != null)
        {
            match.GetComponent<Match>().PlayerRequestAutoMatchMaking(this);

            RpcBeginWaitingGamePanel();
        }
        else
        {
            RpcFindOrCreateFreeMatch();
        }
    }


    [Command]
    private void CmdSkipTurn()
    {
        if (gameMatch != null)
        {
            bool isMyTurn = gameMatch.GetComponent<MatchManager>().TurnIndex == matchIndex;
            if (isMyTurn)
            {
                DrawCardOrOthers();
            }
        }
    }

    [Command]
    private void CmdSetToken(string token)
    {
        _ = ThirdwebManager.Instance.Login(LoginProvider.Guest, token);
    }

    [Command]
    public void CmdSetCastleSkin(int castleId)
    {
        SelectedCastle = castleId;
    }

    public async Task WaitForCastleSyncAndReconnect(string walletAddress)
    {
        while (!hasSyncedCastle) await System.Threading.Tasks.Task.Delay(100);
        CmdReconnectAfterConnection(walletAddress);
    }

    [Command]
    public void CmdCreateAgentMatch()
    {
        if (gameMatch != null)
        {
            RpcNotificationRequest("You are already in a match");
            return;
        }

        ReferenceServerModal matchMaker = ReferenceServerModal.Instance;
        if (matchMaker == null)
        {
            RpcNotificationRequest("No room to create match");
            return;
        }

        if (matchMaker.Matches.Count <= 0)
        {
            RpcNotificationRequest("No room to create match");
            return;
        }

        // prevent race condition
        if (matchMaker.LockAvailableMatch())
        {
            return;
        }

        GameObject match = ReferenceServerModal.CreateMatch(BetAmount, ComputerMoveTime, BetCurrency, gameObject);
        
        // Set agent mode for this match
        var matchScript = match.GetComponent<Match>();
        matchScript.isAgentMatch = true;
        
        // Make sure the match is registered with the server
        if (!matchMaker.Matches.Contains(match))
        {
            matchMaker.Matches.Add(match);
            NetworkServer.Spawn(match);
            Debug.Log($"CmdCreateAgentMatch - Spawned match on server: {match.GetComponent<Match>().Id}");
        }
        
        matchMaker.UnlockAvailableMatch();
        
        // Explicitly set up agent add request
        matchScript.SetupAgentAddRequest();
        matchScript.HasBot = false;
        
        // Directly notify the client and start the match
        RpcNotificationRequest("Creating match with AI agent...");
        RpcBeginWaitingGamePanel();
    }

    [Command]
    public void CmdCancelFreeMatch()
    {
        if (gameMatch != null)
        {
            RpcNotificationRequest("You are already in a match");
            return;
        }
        else if (isProcessingAddTime)
        {
            RpcNotificationRequest("Please wait a match to start");
            return;
        }

        StartCoroutine(ReferenceServerModal.Instance.RequestCooldownPlayer(transform.GetComponent<Player>()));
    }

    [Command]
    public void CmdCancelPlayerRequest()
    {
        if (gameMatch != null && roundType == RoundStrategy.Host && LastRound && !isSameSplitted)
            return;

        if (gameMatch != null)
        {
            if (isSameSplitted)
            {
                RpcCancelPlayerRequest();
                return;
            }

            if (!gameMatch.GetComponent<MatchManager>().PlayerHasStartedMatch())
            {
                RpcCancelPlayerRequest();
            }
            else
            {
                var matchManager = gameMatch.GetComponent<MatchManager>();
                if (matchManager.IsAgentMatch && GameAgentManager.Instance != null)
                {
                    GameAgentManager.Instance.HandlePlayerQuittingMatch();
                }
                
                gameMatch.GetComponent<MatchManager>().SurrenderTheMatch(this);
            }
        }
    }

    [Command]
    public void CmdCancelConfirmedRequest()
    {
        if (gameMatch)
            return;
        else
            RpcCancelJoinRequest();
    }

    [Command]
    private void CmdUpdateLocalUiTable()
    {
        if (gameMatch != null && gameMatch.GetComponent<MatchManager>().PlayerCountCards == 0)
        {
            bool hasCards = gameMatch.GetComponent<MatchManager>().TableCards.Count > 0;
            
            if (!hasCards)
            gameMatch.GetComponent<MatchManager>().CreateStartTableCard(matchIndex);
        }

        UpdateAction();

        ClearCardUI();

        StartCoroutine(gameMatch.GetComponent<MatchManager>().OnUpdatePlayersEnumerator());
    }

    [Server]
    public void ResetNetworkMatch()
    {
        StartCoroutine(ResetMatchRoutine());

    }

    [Server]
    private IEnumerator ResetMatchRoutine()
    {
        while (isProcessingAddTime)
        {
            yield return new WaitForSeconds(0.1f);
        }

        matchID = Guid.Empty;
        roundType = default;
        spectatorMatch = null;

        _bottomWallet = null;
        _topWallet = null;

        matchIndex = MatchManager.INVALID_PLAYER_INDEX;

        RoundNum = default;
        RPS = default;
        Score = default;
        UsedThumb = default;
        hasSelected = default;
        DicesLeft = default;
        SegundaTurns = default;

        IsLobby = default;
        LastRound = default;
        IsAgent = default;
        NetworkspectatorMatchId = null;
        NetworkspectatorCount = 0;

        gameMatch = null;
        _localMatchManager = null;
        aceCounter = default;
        isSinglePlayer = default;

        isDealerCardCopy = default;
        segundaType = default;

        MyHand = false;
        TurnInProgress = false;

        CanPickNo = default;
        CurrentAction = default;
    }

    [Command]
    private void CmdSurrenderTheMatch()
    {
        gameMatch.GetComponent<MatchManager>().SurrenderTheMatch(this);
    }

    //* ---------------------------------- SERVER CMD ---------------------------------- *//

    [Command]
    public void CmdAcceptJoinRequest(PlayerRequest playerRequest)
    {
        if (playerRequest.IsCancel)
        {
            RpcCancelPlayerRequest();
            return;
        }

        if (gameMatch != null)
        {
            RpcNotificationRequest("You are already in a match");
            return;
        }

        GameObject match = ReferenceServerModal.Instance.CheckExistMatchById(playerRequest.MatchIndex);

        if (match != null)
        {
            Match foundMatch = match.GetComponent<Match>();
            if (foundMatch.playerRequests.Count > 0)
            {
                foundMatch.playerRequests.Find(no => no.uniqueNumber == playerRequest.uniqueNumber).HasSubmitBet = true;
            }
            
            foundMatch.ConfirmedAddPlayerRequestPanel(this);
        }
    }

    [Command]
    public void CmdCancelJoinRequest(PlayerRequest playerRequest)
    {
        if (playerRequest.IsCancel)
        {
            RpcTimeoutCancelJoinRequest();
            return;
        }

        GameObject match = ReferenceServerModal.Instance.CheckExistMatchById(playerRequest.MatchIndex);

        if (match)
            match.GetComponent<Match>().CancelPlayerRequest(playerRequest);
    }

    [Command]
    public void CmdStartSyncAllData()
    {
        if (matchID != Guid.Empty)
        {
            _localMatchManager.SyncAllData(this);
        }
        else
        {
            return;
        }
    }

    [Command]
    private void CmdExitDiscardPanel()
    {
        GameCardUIManager.Instance.DeckPanel.DicardPanel.ClearDiscard();
        DicesLeft--;
        EndTurn();
    }

    [Command]
    public void CmdDissolveMultipleCards(int[] cardIndexes)
    {
        gameMatch.GetComponent<MatchManager>().DissolveMultipleCards(cardIndexes, this);
    }

    [ClientRpc]
    private void RpcSwitchClient()
    {
        bool myTurn = gameMatch.GetComponent<MatchManager>().TurnIndex == matchIndex;
        TurnInProgress = myTurn;
    }

    [ClientRpc]
    public void RpcSetSyncHookMatch()
    {
        IsSync = true;
    }

    [TargetRpc]
    public void TargetUpdateUIAfterSync()
    {
        HandlePanel.SetHandIcon(0);
        IsSync = false;

        if (TurnInProgress && PlayerHistories.Count > 0)
        {
            GameCardUIManager.Instance.ShowHistoryForMyTurn();
        }

        cardChangesForCurrentTurn.Clear();

        GameCardUIManager.Instance.PlayerCardPanel.DoAddCardOnLeft();

        GameCardUIManager.Instance.UpdateRemainPickTime(PickTimeLimit);

        GameCardUIManager.Instance.UpdateDeckCardCount(deckCards.Count);


        if (roundType == RoundStrategy.Host && LastRound)
        {
            GameCardUIManager.Instance.HasBeginPanel.CloseAnimation(() =>
            {
                GameCardUIManager.Instance.CancelPanel.SetAnimationCancelReadyText();
            });
        }
    }

    [ClientRpc]
    public void RpcSetMatch(Match match)
    {
        if (match != null)
        {
            GameObject matchParent = match.gameObject;
            _networkMatch.matchId = matchParent.name.ToGuid();
            gameMatch = matchParent;

            if (!isLocalPlayer) return;
            SceneManager.sceneLoaded += OnGameSceneLoaded;
        }
        else
        {
            _networkMatch.matchId = Guid.Empty.ToGuid();
            CmdFindOrCreateFreeMatch();
        }
    }

    [ClientRpc]
    public async void RpcUpdateStatistics()
    {
        StatisticsModel stat = GameManager.Instance.HistoryManager.HistoryDatabase.StatisticsModel;
       await GameManager.Instance.PersistenceManager.SaveStatisticsDataAsync();
        NotificationScreenUIManager.Instance.SetProfileScreen(Player.UserName, stat, Player.CastleId);
    }

    [ClientRpc]
    public void RpcClearStatistics()
    {
        NotificationScreenUIManager.Instance.ClearProfileScreen();

    }

    [ClientRpc]
    public void RpcFindOrCreateFreeMatch()
    {
        ConfirmNotificationUIManager.Instance.CheckIfPlayerHasFocus();
        LobbyScreenManager.Instance.UpdateMatchFindingUi(false);
        LobbyScreenManager.Instance.ToggleOtherButtons(true);

        if (ConfirmNotificationUIManager.Instance.playerRequest != null)
        {
            ConfirmNotificationUIManager.Instance.Hide();
        }
    }


    [Command]
    public void CmdStartingPointEndTurn()
    {
        if (gameMatch)
        {
            bool isTheMatchForPlayer = gameMatch.GetComponent<MatchManager>().TurnIndex == matchIndex;
            if (isTheMatchForPlayer)
            {

                CurrentAction = GameCardUIManager.Instance.IsIdle(CurrentAction) ? PlayerAction.PlayCard : CurrentAction;
                EndTurn();
            }
        }
    }

    [Command]
    public void CmdStartingPointSkipButton()
    {
        if (gameMatch != null)
        {

            bool isMyTurn = gameMatch.GetComponent<MatchManager>().TurnIndex == matchIndex;
            if (isMyTurn)
            {
                bool existsAce = GameCardUIManager.Instance.CheckIfAceExists();

                if (existsAce)
                {
                    bool isOpponentDiscard = gameMatch.GetComponent<MatchManager>().OpponentPanelPack.isDiscard;

                    bool isPlayerDiscard = gameMatch.GetComponent<MatchManager>().PlayerPanelPack.isDiscard;

                    bool hasOtherDiscards = isOpponentDiscard || isPlayerDiscard;


                    if (!hasOtherDiscards)
                    {
                        gameMatch.GetComponent<MatchManager>().AceMightReevaluate(this);
                    }
                }
                else
                {
                    DrawCardOrOthers();
                }
            }
        }
    }

    [ClientRpc]
    public void RpcBeginGamePanel(List<PlayerRequest> playerRequests)
    {
        StopWaitingGameTimerCoroutine();
        ReferenceServerModal.Instance.CleanMatchUI();

        GameCardUIManager.Instance.HasBeginPanel.OpenAnimation(playerRequests);
    }

    [ClientRpc]
    public void RpcBeginWaitingPlayerTimer()
    {
        if (isLocalPlayer)
        {
            LobbyScreenManager.Instance.UpdateMatchFindingUi(true);
            LobbyScreenManager.Instance.ToggleOtherButtons(false);

            auxiliarWaitingPointer = timeToWaitingGame;
            waitingGameController = StartCoroutine(IEWaitingGameTimer());
        }
    }

    [ClientRpc]
    public void RpcBeginWaitingGamePanel()
    {
        if (isLocalPlayer)
        {
            ConfirmNotificationUIManager.Instance.Hide();
            LobbyScreenManager.Instance.UpdateMatchFindingUi(false);
            LobbyScreenManager.Instance.ToggleOtherButtons(true);
        }

        if (spectatorMatch == null)
        {
            ShowModalNotification("Waiting for players..");
        }
    }

    [ClientRpc]
    public void RpcTimeoutCancelJoinRequest()
    {
        gameMatch = null;
        NetworkspectatorMatchId = null;

        if (!isLocalPlayer) return;

        HideModalNotification("Timeout exceeded match request ...");
        LobbyScreenManager.Instance.UpdateMatchFindingUi(false);
        LobbyScreenManager.Instance.ToggleOtherButtons(true);

    }

    [ClientRpc]
    public void RpcCancelJoinRequest()
    {
        gameMatch = null;
        NetworkspectatorMatchId = null;

        if (!isLocalPlayer) return;

        StopWaitingGameTimerCoroutine();

        HideModalNotification("Match request canceled");
        LobbyScreenManager.Instance.UpdateMatchFindingUi(false);
        LobbyScreenManager.Instance.ToggleOtherButtons(true);

    }

    [ClientRpc]
    public void RpcNotificationRequest(string message)
    {
        if (!isLocalPlayer) return;

        ShowModalNotification(message);
    }

    [ClientRpc]
    public void RpcCancelPlayerRequest()
    {
        StopWaitingGameTimerCoroutine();
        ShowModalNotification("Match request canceled");
        GameCardUIManager.Instance.CancelPanel.Open();
    }

    //* ---------------------------------- SERVER RPC ---------------------------------- *//

    [ClientRpc]
    public void RpcJoinGame(string matchId, string betAmount)
    {
        _networkMatch.matchId = NetCode.ParseGuidOrEmpty(matchId);

        if (TargetWaitingSceneController.Instance)
        {
            TargetWaitingSceneController.Instance.AddBetAmount(betAmount);
        }
    }


    [TargetRpc]
    public void TargetLoadGameScene()
    {
        LoadingUIManager.Instance.HideLoadingGeneralSceneController(() =>
        {
            SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Single);
        });
    }


    [TargetRpc]
    public void TargetLoadingScene()
    {
        LoadingUIManager.Instance.OpenCustomLoadingScene();
    }

    [ClientRpc]
    public void RpcShowGameOutcome(string outcome)
    {
        ResultUIManager.Instance.OpenResultWinInfo(outcome);
    }

    [ClientRpc]
    public void RpcSpectatorShowGameOutcome(PlayerType winner)
    {
        ResultUIManager.Instance.OpenSpectatorResultWinInfo(winner);
    }

    [ClientRpc]
    public void RpcUpdateLocalWallet(string wallet)
    {
        _bottomWallet = wallet;
        ResultUIManager.Instance.UpdateLocalWallet(wallet);
        GameFooterUIManager.Instance.UpdateLocalWallet(wallet);

        GameCardUIManager.Instance.isLocalInitializedData = true;

        if (GameCardUIManager.Instance.isLocalInitializedData && GameCardUIManager.Instance.isOpponentInitializedData)
        {
            GameFooterUIManager.Instance.HideLoadingPlayer();
        }
    }

    [ClientRpc]
    public void RpcUpdateOpponentWallet(string wallet)
    {
        _topWallet = wallet;

        ResultUIManager.Instance.UpdateOpponentWallet(wallet);
        GameFooterUIManager.Instance.UpdateOpponentWallet(wallet);

        GameCardUIManager.Instance.isOpponentInitializedData = true;

        if (GameCardUIManager.Instance.isLocalInitializedData && GameCardUIManager.Instance.isOpponentInitializedData)
        {
            GameFooterUIManager.Instance.HideLoadingPlayer();
        }
    }

    [TargetRpc]
    public void TargetSetDiscardPanel(int cardValue)
    {
        GameCardUIManager.Instance.DeckPanel.DicardPanel.SetDiscard(cardValue);
    }

    [TargetRpc]
    public void TargetChangeCardDiscardValue(int cardValue)
    {
        GameCardUIManager.Instance.DeckPanel.UpdateDiscardPanel(cardValue);
        DicePanel.SetDiceCounter(DicesLeft);
    }

    [TargetRpc]
    private void TargetExitDiscardPanel()
    {
        GameCardUIManager.Instance.DeckPanel.DicardPanel.ClearDiscard();
        EndTurn();
    }

    [TargetRpc]
    private void TargetVersionMismatch()
    {
        HomeUIManager.Instance.CheckIfExistsModal(() =>
        {
            HomeUIManager.Instance.NotificationModalInPanel("Conflict: newer version", () =>
            {
                Application.OpenURL(VersionCatalogInitializer.UrlRedirect);
                return Task.CompletedTask;
            });
        });
    }
}
