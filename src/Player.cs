/*
 * Acts as the networked object of one connected client, carrying that client's stats, hand and
 * table cards in the match it plays or watches. The server writes stats through the Network
 * properties, and each change calls a hook. On the client that owns the object, the hook passes
 * the change to the game or spectator UI. Client actions go to the server as Commands, which hand
 * them to MatchMaker or to the MatchManager stored by SetMatchID or SetSpectatorMatchID. The
 * server answers with ClientRpcs and TargetRpcs, and nearly all of them act only on the owning
 * client's copy. Some steps depend on order: the castle skin must be synced before the reconnect
 * command is sent, and RpcSetSyncHookMatch must attach the hand and table callbacks before their
 * changes reach the screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using Thirdweb.Examples;
using UnityEngine;
using UnityEngine.UI;
using Model;

public partial class Player : NetworkBehaviour
{
    /// <summary>
    /// Set on the owning client by OnStartLocalPlayer; RpcReceiveSmile reads it from any copy to
    /// learn whether this client is spectating.
    /// </summary>
    public static Player LocalPlayer { get; private set; }

    #region Sync Variables
    /// <summary>
    /// Card ids in the owner's hand. Once RpcSetSyncHookMatch attaches OnHandCardsChanged, each
    /// add, clear and remove-at is mirrored on the hand UI; DropLocalCard and PlaceLocalCardOnTable
    /// also test membership here.
    /// </summary>
    public readonly SyncList<string> HandCards = new();
    public readonly SyncList<string> TableCards = new();
    /// <summary>
    /// Table card ids of a watched match, drawn by OnSpectatorTableCardsChanged once
    /// RpcSetSyncHookSpectatorMatch attaches it.
    /// </summary>
    public readonly SyncList<string> SpectatorTableCards = new();

    /// <summary>
    /// Stats of the owner (player...) and of its opponent (opponent...). Each change through a
    /// Network property calls the hook named beside it with the old and the new value.
    /// </summary>
    [Header("Sync Via != Ready")]
    [SyncVar(hook = nameof(OnLocalHealthChanged))]
    public int playerHealth;
    [SyncVar(hook = nameof(OnLocalShieldChanged))]
    public int playerShield;
    [SyncVar(hook = nameof(OnLocalRedManaChanged))]
    public int playerRedMana;
    [SyncVar(hook = nameof(OnLocalGreenManaChanged))]
    public int playerGreenMana;
    [SyncVar(hook = nameof(OnLocalBlueManaChanged))]
    public int playerBlueMana;
    [SyncVar(hook = nameof(OnLocalRedIncomeChanged))]
    public int playerRedIncome;
    [SyncVar(hook = nameof(OnLocalGreenIncomeChanged))]
    public int playerGreenIncome;
    [SyncVar(hook = nameof(OnLocalBlueIncomeChanged))]
    public int playerBlueIncome;
    [SyncVar(hook = nameof(OnOpponentHealthChanged))]
    public int opponentHealth;
    [SyncVar(hook = nameof(OnOpponentShieldChanged))]
    public int opponentShield;
    [SyncVar(hook = nameof(OnOpponentRedManaChanged))]
    public int opponentRedMana;
    [SyncVar(hook = nameof(OnOpponentGreenManaChanged))]
    public int opponentGreenMana;
    [SyncVar(hook = nameof(OnOpponentBlueManaChanged))]
    public int opponentBlueMana;
    [SyncVar(hook = nameof(OnOpponentRedIncomeChanged))]
    public int opponentRedIncome;
    [SyncVar(hook = nameof(OnOpponentGreenIncomeChanged))]
    public int opponentGreenIncome;
    [SyncVar(hook = nameof(OnOpponentBlueIncomeChanged))]
    public int opponentBlueIncome;
    /// <summary>
    /// Starts as Offline (-2) until CmdSetCastleSkin or CmdSyncCastle sets it. Skin ids are -1 and
    /// up, and -3 for the agent's; Offline and Dead (-4) are skipped when castles are redrawn after
    /// a health change.
    /// </summary>
    [SyncVar(hook = nameof(OnCastleChanged))]
    public CastleState myCastle = CastleState.Offline;

    /// <summary>
    /// Only OnPlayerTurnChanged reads this, and it passes the value to the spectator stats UI.
    /// </summary>
    [SyncVar(hook = nameof(OnPlayerTurnChanged))]
    public int playerTurn;
    [SyncVar]
    public string walletName;
    /// <summary>
    /// A name resolved for walletName by UDService, or empty when the lookup returns the address
    /// itself or throws; each change raises OnDomainWalletChanged.
    /// </summary>
    [SyncVar (hook = nameof(OnDomainWalletSync))]
    public string domainWallet;
    [SyncVar]
    public bool guestAccount;
    /// <summary>
    /// Not a SyncVar: CmdSetToken stores it on the server and RpcSetToken copies it to the owning
    /// client.
    /// </summary>
    public string firebaseToken;
    /// <summary>
    /// Null outside a match. Its matchFull flag decides whether RPCs drive the game UI, and its
    /// matchID is used to find the opponent's object.
    /// </summary>
    [SyncVar]
    public Match currentMatch;

    /// <summary>
    /// Empty or null when not spectating; any other value makes OnSpectatorMatchIdChanged build a
    /// SpectatorMatch on every copy of this object.
    /// </summary>
    [SyncVar(hook = nameof(OnSpectatorMatchIdChanged))]
    public string spectatorMatchId = "";

    /// <summary>
    /// Feeds the lobby's online counter through OnPlayerCountChanged.
    /// </summary>
    [SyncVar(hook = nameof(OnPlayerCountChanged))]
    public int playerCount;

    [SyncVar(hook = nameof(OnSpectatorCountChanged))]
    public int spectatorCount;

    #endregion

    /// <summary>
    /// Not synced: SetTurn writes it on the server and RpcSetTurn writes it on every client copy,
    /// so both sides hold the same value.
    /// </summary>
    [HideInInspector]
    public bool MyTurn;

    /// <summary>
    /// Becomes true once the server runs CmdSetCastleSkin; WaitForCastleSyncAndReconnect waits on
    /// it before sending the reconnect.
    /// </summary>
    [HideInInspector]
    [SyncVar]
    public bool hasSyncedCastle = false;

    /// <summary>
    /// Hand card ids gathered during an open batch; WaitForAllCardsAdded spawns them in one call.
    /// </summary>
    private readonly List<string> pendingCards = new();

    /// <summary>
    /// Holds the three ability choice buttons. RpcRequestUserChoice fills and shows it; a choice, a
    /// turn change or the match outcome hides it.
    /// </summary>
    [SerializeField] private GameObject choicePanel;
    [SerializeField] private Button buttonChooseRed;
    [SerializeField] private Button buttonChooseGreen;
    [SerializeField] private Button buttonChooseBlue;

    /// <summary>
    /// The server-side match this object plays or watches. SetMatchID or SetSpectatorMatchID sets
    /// it and ResetMatchRoutine clears it; commands such as CmdDropLocalCard and CmdSkipTurn need
    /// it set.
    /// </summary>
    private MatchManager _localMatchManager;
    /// <summary>
    /// Its matchId puts this object in a match group, and Guid.Empty puts it in none.
    /// </summary>
    private NetworkMatch _networkMatch;
    /// <summary>
    /// Non-null only while this copy is watching a match; OnSpectatorMatchIdChanged rebuilds it
    /// from spectatorMatchId.
    /// </summary>
    private SpectatorMatch spectatorMatch;
    /// <summary>
    /// In the spectator view, the bottom wallet is drawn on the player side and the top wallet on
    /// the opponent side; TargetSpectatorCastleOffline and TargetSpectatorCastleJoin compare
    /// against both.
    /// </summary>
    private string _bottomWallet;
    private string _topWallet;

    /// <summary>
    /// True while a WaitForAllCardsAdded batch waits, so later adds join it and do not start a
    /// second coroutine.
    /// </summary>
    private bool isAddingCards;
    /// <summary>
    /// Number of upcoming OP_ADD callbacks that carry cards TargetInitHand has already drawn; each
    /// callback uses up one.
    /// </summary>
    private int _addsRemaining;
    /// <summary>
    /// Skips one OP_CLEAR after TargetInitHand, unless one of the init adds arrives first and
    /// cancels the skip.
    /// </summary>
    private bool _ignoreOneClear;

    /// <summary>
    /// Raised after any of the local player's three mana values changes; income and opponent
    /// changes do not raise it.
    /// </summary>
    public event Action OnManaUpdated;
    public event Action<string> OnDomainWalletChanged;

    private void Awake()
    {
        // Cached here, so SetMatchID and the reset routines can change the match id without a
        // lookup.
        _networkMatch = GetComponent<NetworkMatch>();
    }

    public override void OnStartLocalPlayer()
    {
        // Set before the lobby starts loading, so code that runs during that load can already read
        // LocalPlayer.
        LocalPlayer = this;
        if (MatchLoader.Instance != null)
            StartCoroutine(MatchLoader.Instance.LoadLobbyReplacingCurrent());
    }

    //* ---------------------------------- SERVER RPC ---------------------------------- *//

    [ClientRpc]
    public void RpcUpdateSpectatorOpponentWallet(string wallet)
    {
        // The ClientRpc runs on every client's copy of this object; only the owning copy acts. It
        // stores the top wallet for ShowCastlesForSpectator and the castle RPCs.
        if (!isLocalPlayer)
            return;
        if(!SpectatorStatsUiManager.Instance) return;

        _topWallet = wallet;
        SpectatorStatsUiManager.Instance.UpdateOpponentWallet(wallet);
    }

    [ClientRpc]
    public void RpcUpdateSpectatorDeckCount(int count)
    {
        if (!isLocalPlayer)
            return;
        SpectatorCardUIManager.Instance?.UpdateDeckCount(count);
    }

    [ClientRpc]
    public void RpcUpdateSpectatorMatchBet(int bet)
    {
        if (!isLocalPlayer)
            return;
        SpectatorCardUIManager.Instance?.UpdateBet(bet);
    }

    [ClientRpc]
    public void RpcRemoveSpectatorPlayerCardDissolve(int cardIndex)
    {
        if (!isLocalPlayer) return;
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemovePlayerCurrentCardDissolve(cardIndex);
    }

    [ClientRpc]
    public void RpcRemoveSpectatorOpponentCardDissolve(int cardIndex)
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemoveOpponentCurrentCardDissolve(cardIndex);
    }

    [ClientRpc]
    public void RpcRemoveSpectatorCardFromPlayerHandAll()
    {
        
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemoveCardPlayerAllSpell();
    }

    [ClientRpc]
    public void RpcRemoveSpectatorCardFromOpponentHandAll()
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.RemoveCardOpponentAllSpell();
    }

    [ClientRpc]
    public void RpcAnimateOpponentCardPlay(int index)
    {
        if (!isLocalPlayer) return;
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.AnimateOpponentCardPlay(index);
    }


    [ClientRpc]
    public void RpcRemoveOpponentCardDissolve(int cardIndex)
    {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.RemoveOpponentCurrentCardDissolve(cardIndex);
    }

    [ClientRpc]
    public void RpcRemoveCardFromOpponentHandAll()
    {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.RemoveCardOpponentAllSpell();
    }

    [ClientRpc]
    public void RpcUpdateOpponentHand(int countCards)
    {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.SpawnOpponentCard(countCards);
    }

    [ClientRpc]
    public void RpcUpdateOpponentHandInstant(int countCards)
    {
        if (!isLocalPlayer) return; 
        if(GameCardUIManager.Instance == null) return;
        GameCardUIManager.Instance.SpawnOpponentCardsInstant(countCards);
    }

    public void DropLocalCard(string cardId)
    {
        // For an id still in the synced hand, the server decides the drop; for any other id the
        // server is not asked and GameCardUIManager places the card on its own.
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
        // The wallet tells the MatchManager whose hand the card comes from.
        _localMatchManager.DropLocalCard(walletName, cardId);
    }

    [TargetRpc]
    public void TargetInitHand(string[] cards)
    {
        if (!isLocalPlayer) return; // a Target RPC runs only on its owner's client
        GameCardUIManager.Instance.RemoveCardLocalAll(); // prevent duplicates
        GameCardUIManager.Instance.SpawnPlayerCardsInstant(cards.ToList());

        // The next cards.Length OP_ADD callbacks are taken to be these same cards. For example, a
        // 5-card hand sets 5, so five adds are skipped and the sixth opens a batch.
        _addsRemaining = cards.Length;
        _ignoreOneClear = true;

        // Ids gathered before the init are dropped, so they are not spawned on top of the new
        // hand.
        pendingCards.Clear();
        isAddingCards = false;
    }

    private IEnumerator WaitForAllCardsAdded()
    {

        // A 0.1 s window: every OP_ADD in it joins pendingCards. Three adds in one frame therefore
        // give one SpawnPlayerCard call with three ids.
        yield return new WaitForSeconds(0.1f);


        // If init adds are still expected when the window closes, the gathered ids are dropped,
        // not spawned.
        if (_addsRemaining > 0)
        {
            pendingCards.Clear();
            isAddingCards = false;
            yield break;
        }


        if (pendingCards.Count > 0)
        {
            // A copy is passed because pendingCards is cleared on the next line.
            GameCardUIManager.Instance.SpawnPlayerCard(new List<string>(pendingCards));
            pendingCards.Clear();
        }

        // Resetting the flag lets the next add open a new batch.
        isAddingCards = false;
    }


    [Command]
    private void CmdReconnectAfterConnection(string walletAddress)
    {
        // The task is not awaited, so the command returns while the name lookup and the
        // reconnection run on.
        ReconnectAfterConnectionAsync(walletAddress);
    }

    /// <summary>
    /// Stores the wallet, resolves its domain, and drops other live objects that hold the same
    /// wallet. It then sends this client back into its match, or to the lobby when it is in none.
    /// Its callers do not await it, so the catch below is where its errors surface.
    /// </summary>
    [Server]
    private async Task ReconnectAfterConnectionAsync(string walletAddress)
    {
        try
        {
            walletName = walletAddress;
            // Fetch domainWallet start
            string name = await UDService.GetDomainAsync(walletAddress);
            NetworkdomainWallet = name;
            // When the lookup returns the address itself, no name exists, and it is kept as empty.
            if (domainWallet == walletAddress)
            {
                NetworkdomainWallet = string.Empty;
            }
            // Fetch domainWallet end
            // Check if player is already on another client
            foreach (var conn in NetworkServer.connections.Values)
            {
                if (conn == null || conn.identity == null) continue;

                // Make sure not to check the current connection
                if (conn == connectionToClient) continue;

                // Another object with the same wallet gets RpcSwitchClient, so its owning client
                // runs ForceSwitchAddressable. That object then loses its match, spectator id,
                // wallet and domain, and only this connection keeps the wallet.
                if (conn.identity.TryGetComponent<Player>(out var player))
                {
                    if (player.walletName == walletAddress)
                    {
                        // Player is already on a client that has been disconnected

                        // Disconnect the other player
                        player.RpcSwitchClient();

                        // Reset match if player was in match
                        player.currentMatch = null;
                        player.spectatorMatch = null;
                        player.NetworkspectatorMatchId = null;

                        player.RpcSetMatch(null);
                        player.walletName = string.Empty;
                        player.NetworkdomainWallet = string.Empty;
                    }
                }
            }

            // A wallet that is still in a match rejoins it with this object and connection; any
            // other wallet is sent to the lobby.
            if (MatchMaker.Instance.IsPlayerInMatch(walletAddress))
            {
                MatchMaker.Instance?.ReconnectToMatch(walletName, this, connectionToClient);
            }
            else
            {
                RpcOnStartLobby();
            }
        }
        catch (Exception e)
        {
            // On any exception the domain is blanked and the message logged, and the rest of the
            // steps are skipped.
            NetworkdomainWallet = string.Empty;
            Debug.LogError($"Error in ReconnectAfterConnectionAsync: {e.Message}");
        }   
    }

    [ClientRpc]
    public void RpcOnStartLobby()
    {
        if (!isLocalPlayer)
            return;
        if (MatchLoader.Instance != null)
            StartCoroutine(MatchLoader.Instance.LoadLobbyReplacingCurrent());
    }

    [Command]
    public void CmdOnStartLobby()
    {
        MatchMaker.Instance?.ReconnectToLobby(this, connectionToClient);
    }

    [Command]
    public void CmdHandleDisconnectConnection()
    {
        // The guest flag is cleared before MatchMaker disconnects the wallet from its match.
        NetworkguestAccount = false;
        MatchMaker.Instance?.DisconnectFromMatch(walletName, this);
    }

    [Command]
    public void CmdSetupGuestAccount(bool status)
    {
        NetworkguestAccount = status;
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
    public void SetSpectatorMatchID(string matchID, MatchManager matchManager)
    {
        // Unlike SetMatchID, this leaves the spectator fields and the spectator count as they are.
        _networkMatch.matchId = matchID.ToGuid();
        _localMatchManager = matchManager;
    }

    [Command]
    public void CmdStartSpectatorSyncAllData()
    {
        _localMatchManager.StartSpectatorSyncAllData(connectionToClient);
    }

    [Command]
    public void CmdJoinRequest(string matchId)
    {
        MatchMaker.Instance?.PlayerSendJoinRequest(matchId, this, connectionToClient);
    }

    [Command]
    public void CmdFindOrCreateFreeMatch()
    {
        MatchMaker.Instance?.CreateFreeMatch(this);
    }


    [Command]
    private void CmdSkipTurn()
    {
        _localMatchManager.ManualSkipTurn(this);
    }

    [Command]
    private void CmdSetToken(string token)
    {
        firebaseToken = token;
        RpcSetToken(token);
    }

    [Command]
    public void CmdSetCastleSkin(int castleId)
    {
        // Any int is accepted and cast. Setting the flag on the next line is what
        // WaitForCastleSyncAndReconnect waits for.
        NetworkmyCastle = (CastleState)castleId;
        NetworkhasSyncedCastle = true;
    }

    public async Task WaitForCastleSyncAndReconnect(string walletAddress)
    {
        while (!hasSyncedCastle) await Task.Delay(100);
        CmdReconnectAfterConnection(walletAddress);
    }

    [Command]
    public void CmdCreateAgentMatch()
    {
        MatchMaker.Instance?.StartMatchForAgent(walletName, domainWallet);
    }

    [Command]
    public void CmdCancelFreeMatch()
    {
        MatchMaker.Instance?.CancelFreeMatch(this);
    }

    [Command]
    public void CmdCancelPlayerRequest()
    {
        MatchMaker.Instance?.CancelPlayerRequest(this);
    }

    [Command]
    public void CmdCancelConfirmedRequest()
    {
        MatchMaker.Instance?.CancelConfirmedRequest(this);
    }

    [Command]
    private void CmdUpdateLocalUiTable()
    {
        MatchMaker.Instance?.UpdateLocalTableUI(this);
    }

    [Server]
    public void ResetNetworkMatch()
    {
        // StartCoroutine runs the routine at once up to its yield break, so all the fields are
        // cleared before this method returns.
        StartCoroutine(ResetMatchRoutine());

    }

    [Server]
    private IEnumerator ResetMatchRoutine()
    {
        // Guid.Empty takes the object out of any match group.
        _networkMatch.matchId = Guid.Empty;
        spectatorMatch = null;

        _bottomWallet = null;
        _topWallet = null;

        NetworkspectatorMatchId = null;
        NetworkspectatorCount = 0;

        // Cleared last. Afterwards, commands that use the manager find null until SetMatchID or
        // SetSpectatorMatchID runs again.
        _localMatchManager = null;
        yield break;
    }

    [Command]
    private void CmdSurrenderTheMatch()
    {
        if (!isServer) return;
        
        // With no match manager, the surrender is only logged and dropped.
        if (_localMatchManager == null)
        {
            Debug.LogWarning("[Player] _localMatchManager is null in CmdSurrenderTheMatch for " + walletName);
            return;
        }
        _localMatchManager.SurrenderTheMatch(walletName);
        
    }

    //* ---------------------------------- SERVER CMD ---------------------------------- *//

    [Command]
    public void CmdAcceptJoinRequest(PlayerRequest playerRequest)
    {
        MatchMaker.Instance?.AcceptJoinRequest(playerRequest);
    }

    [Command]
    public void CmdCancelJoinRequest(PlayerRequest playerRequest)
    {
        MatchMaker.Instance?.CancelJoinRequest(playerRequest);
    }

    [Command]
    public void CmdStartSyncAllData()
    {
        _localMatchManager.StartSyncAllData(walletName);
    }

    [Command]
    private void CmdExitDiscardPanel()
    {
        // The server checks the turn first, then closes the discard view on the owning client.
        _localMatchManager.CheckSkipTurn();
        TargetExitDiscardPanel();
    }

    [Command]
    public void CmdDissolveMultipleCards(int[] cardIndexes)
    {
        _localMatchManager.DissolveMultipleOpponentCards(cardIndexes);
    }

    [ClientRpc]
    private void RpcSwitchClient()
    {
        // This reaches every copy, but only the owning client of the replaced object switches
        // away.
        if (isLocalPlayer && MatchLoader.Instance)
        {
            StartCoroutine(MatchLoader.Instance.ForceSwitchAddressable());
        }
    }

    [ClientRpc]
    public void RpcSetSyncHookMatch()
    {
        if (isLocalPlayer)
        {
            // Removing before adding keeps a single subscription even if this RPC arrives more
            // than once.
            TableCards.Callback -= OnTableCardsChanged;
            HandCards.Callback -= OnHandCardsChanged;
            TableCards.Callback += OnTableCardsChanged;
            HandCards.Callback += OnHandCardsChanged;
        }
    }

    [TargetRpc]
    public void TargetUpdateUIAfterSync()
    {
        if (!isLocalPlayer) return;
        if (GameStatsUIManager.Instance != null)
        {
            GameStatsUIManager.Instance.InitializeStats();
        }
    }

    [ClientRpc]
    public void RpcSetMatch(Match match)
    {
        if (isLocalPlayer)
        {
            // Written on the owning client's copy only; CmdResetMatch uses this with null.
            NetworkcurrentMatch = match;
        }
    }

    [ClientRpc]
    public async void RpcUpdateStatistics()
    {
        try
        {
            if (!isLocalPlayer)
            {
                return;
            }
            await AmberManager.Instance.FetchAmberAsync(walletName);
        }
        catch (Exception e)
        {
            Debug.LogError($"Error in RpcUpdateStatistics: {e.Message}");
    	}         
    }

    [ClientRpc]
    public void RpcClearStatistics()
    {
        if (isLocalPlayer)
        {
            // Blanks the wallet and domain on the owning client and clears its amber.
            NetworkwalletName = string.Empty;
            NetworkdomainWallet = string.Empty;
            AmberManager.Instance?.CleanAmber();
        }
    }

    [ClientRpc]
    public void RpcFindOrCreateFreeMatch()
    {
        if (isLocalPlayer)
        {
            CreateMatchLogic.Instance?.StartFindOrCreateFreeMatch();
        }
    }

    [ClientRpc]
    public void RpcBeginGamePanel(List<PlayerRequest> playerRequests)
    {
        if (isLocalPlayer)
        {
            // A non-empty list shows the request panel with those requests; an empty list hides
            // it.
            if (playerRequests.Count > 0)
            {
                DialogManager.Instance?.ShowRequestGamePanel(playerRequests);
                return;
            }
            DialogManager.Instance?.HideRequestGamePanel();
        }
    }

    [ClientRpc]
    public void RpcBeginWaitingPlayerTimer()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.ShowGameLosePlayerTimerPanel();
        }
    }

    [ClientRpc]
    public void RpcBeginWaitingGamePanel()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.ShowWaitingGamePanel();
        }
    }

    [ClientRpc]
    public void RpcTimeoutCancelJoinRequest()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
        }
    }

    [ClientRpc]
    public void RpcCancelJoinRequest()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-canceled-request"));
        }
    }

    [ClientRpc]
    public void RpcNotificationRequest(string message)
    {
        if (isLocalPlayer)
        {
            // The message is a localization key, not display text.
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue(message));
        }
    }

    [ClientRpc]
    public void RpcCancelPlayerRequest()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
        }
    }

    //* ---------------------------------- SERVER RPC ---------------------------------- *//

    [ClientRpc]
    public void RpcJoinGame(string matchId, string betAmount)
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.HideWaitingGamePanel();
            DialogManager.Instance?.ShowJoinGamePanel(matchId, betAmount);
        }
    }


    [TargetRpc]
    public void TargetLoadGameScene()
    {
        if (!isLocalPlayer) return;
        // Loads the game scene directly; TargetLoadingScene also disables CreateMatchLogic and
        // goes through the loading scene first.
        DialogManager.Instance?.HideAllPanels();
        DialogManager.Instance?.HideUtilityThirdWeb();
        if (MatchLoader.Instance != null)
        {
            StartCoroutine(MatchLoader.Instance.LoadGameAfterConnection());
        }
    }


    [TargetRpc]
    public void TargetLoadingScene()
    {
        if (!isLocalPlayer) return;
        DialogManager.Instance?.HideAllPanels();
        DialogManager.Instance?.HideUtilityThirdWeb();
        CreateMatchLogic.Instance?.SetupDisable();
        if (MatchLoader.Instance != null)
        {
            StartCoroutine(MatchLoader.Instance.LoadViaLoadingThenGame());
        }
    }

    [ClientRpc]
    public void RpcShowGameOutcome(string outcome)
    {
        if (!isLocalPlayer)
        {
            return;
        }
        // Closes the choice and stone panels, gives input back to the hand and closes the discard
        // panel before the outcome is shown.
        choicePanel.SetActive(false);
        DialogManager.Instance?.HideStoneGamePanel();
        if (GameCardUIManager.Instance != null)
        {
            GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = false;
            GameCardUIManager.Instance.handCanvas.blocksRaycasts = true;
            GameCardUIManager.Instance.SetupDiscardPanel(false);
            if (GameStatsUIManager.Instance != null)
            {
                GameStatsUIManager.Instance?.ShowGameOutcome(outcome);
            }
        }
    }

    [ClientRpc]
    public void RpcSpectatorShowGameOutcome(PlayerType winner)
    {
        // Only a client that is watching a match shows the spectator result.
        if (isLocalPlayer && spectatorMatch != null)
        {
            SpectatorStatsUiManager.Instance?.ShowMatchResult(winner);
        }
    }

    [ClientRpc]
    public void RpcUpdateLocalWallet(string wallet)
    {
        if (!isLocalPlayer)
        {
            return;
        }
        if (GameStatsUIManager.Instance == null)
        {
            return;
        }
        GameStatsUIManager.Instance.UpdateLocalWallet(wallet);
    }

    [ClientRpc]
    public void RpcUpdateOpponentWallet(string wallet)
    {
        if (!isLocalPlayer)
        {
            return;
        }
        if (GameStatsUIManager.Instance == null)
        {
            return;
        }
        GameStatsUIManager.Instance.UpdateOpponentWallet(wallet);
    }

    [TargetRpc]
    public void TargetSetDiscardPanel(int cardValue)
    {
        if (!isLocalPlayer) return;
        // For example, cardValue 2 shows the localized title followed by ": 2".
        string message = LocalizationManager.Instance.GetLocalizedValue("game-discard-title") + ": " + cardValue;
        if (GameCardUIManager.Instance == null)
        {
            return;
        }
        GameCardUIManager.Instance.SetupDiscardValueText(message, cardValue);
        // During discard the opponent canvas takes clicks and the hand canvas is blocked;
        // TargetExitDiscardPanel and RpcSetTurn reverse this.
        GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = true;
        GameCardUIManager.Instance.handCanvas.blocksRaycasts = false;
        GameCardUIManager.Instance.BeginDiscardSelection(cardValue);
    }

    [TargetRpc]
    public void TargetChangeCardDiscardValue(int cardValue)
    {
        if (!isLocalPlayer) return;
        string message = LocalizationManager.Instance.GetLocalizedValue("game-discard-title") + ": " + cardValue;
        if (GameCardUIManager.Instance == null)
        {
            return;
        }
        GameCardUIManager.Instance.SetupDiscardValueText(message, cardValue);
        // The server counts the value down; when it reaches 0 the client asks the server to close
        // the panel, and the server answers with TargetExitDiscardPanel.
        if (cardValue == 0)
        {
            // done selecting
            CmdExitDiscardPanel();
        }
    }

    [TargetRpc]
    private void TargetExitDiscardPanel()
    {
        if (!isLocalPlayer) return;
        if (GameCardUIManager.Instance == null)
        {
            return;
        }
        GameCardUIManager.Instance.opponentCanvas.blocksRaycasts = false;
        GameCardUIManager.Instance.handCanvas.blocksRaycasts = true;
        GameCardUIManager.Instance.SetupDiscardPanel(false);
    }

    [TargetRpc]
    private void TargetVersionMismatch()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.ShowVersionMissMatchPanel();
        }
    }

    /// <summary>
    /// The request goes through the server to every copy of this object. The RPC acts only on
    /// copies that are not local, so the highlight appears on the other clients and not on the
    /// sender's.
    /// </summary>
    public void HighlightOpponentCard(int cardIndex) => CmdHighlightOpponentCard(cardIndex);

    [Command]
    void CmdHighlightOpponentCard(int cardIndex) => RpcHighlightOpponentCard(cardIndex);

    [ClientRpc]
    void RpcHighlightOpponentCard(int cardIndex)
    {
        if (!isLocalPlayer)
        {
            if (GameCardUIManager.Instance != null)
            {
                GameCardUIManager.Instance.HighlightOpponentCard(cardIndex);
            }
        }
    }

    public void HighlightOpponentCardDisable()
    {
        // Only the owning client may clear the highlight.
        if (isLocalPlayer)
        {
            CmdHighlightOpponentCardDisable();
        }
    }

    [Command]
    void CmdHighlightOpponentCardDisable() => RpcHighlightOpponentCardDisable();

    [ClientRpc]
    void RpcHighlightOpponentCardDisable()
    {
        if (!isLocalPlayer)
        {
            if (GameCardUIManager.Instance != null)
            {
                GameCardUIManager.Instance.ResetHighlight();
            }
        }
    }

    [TargetRpc]
    void TargetMaintenanceWork()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.ShowMaintenanceWorkPanel();
        }
    }

    [TargetRpc]
    public void TargetOpponentCastleOffline() { if (isLocalPlayer) CastleBattleDisplayManager.Instance?.ShowOpponentCastle((int)CastleState.Offline); }

    [TargetRpc]
    public void TargetSpectatorCastleOffline(string leftWallet)
    {
        // Only a copy that is watching acts. A wallet that is neither bottom nor top changes
        // nothing.
        if (spectatorMatch == null) return;
        // Check which wallet left and show its castle as offline
        if (leftWallet == _bottomWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowPlayerCastle((int)CastleState.Offline);
        }
        else if (leftWallet == _topWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowOpponentCastle((int)CastleState.Offline);
        }
    }

    [TargetRpc]
    public void TargetSpectatorCastleJoin(string joinWallet, CastleState castleState)
    {
        if (spectatorMatch == null) return;
        if (joinWallet == _bottomWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowPlayerCastle((int)castleState);
        }
        else if (joinWallet == _topWallet)
        {
            SpectatorCastleBattleManager.Instance.ShowOpponentCastle((int)castleState);
        }
    }

    [TargetRpc]
    public void TargetSetWalletOrder(string bottom, string top)
    {
        // Stored on every copy that receives this; the castles are redrawn only for the owning
        // client while it is spectating.
        _bottomWallet = bottom;
        _topWallet = top;

        // If this is a spectator, refresh the UI now that we have wallet order
        if (!string.IsNullOrEmpty(spectatorMatchId) && isLocalPlayer)
        {
            // OnSpectatorMatchIdChanged also calls this. Whichever call comes second finds both
            // wallets set; the first one returns early.
            ShowCastlesForSpectator();
        }
    }

    [TargetRpc]
    void RpcSetToken(string token)
    {
        if (isLocalPlayer)
        {
            firebaseToken = token;
        }
    }

    // The stats hooks drive the screen of the local player only: every Player carries its own view
    // of both sides, so another player's object must not overwrite it.
    void OnLocalHealthChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        // The UI methods take the new value first and the old value second.
        GameStatsUIManager.Instance?.UpdateHealthLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateHealthLocalPlayer(_new, _old);
        // The own castle is redrawn only for a skin id; Offline (-2) and Dead (-4) leave the
        // display unchanged.
        if (myCastle != CastleState.Offline && myCastle != CastleState.Dead)
        {
            CastleBattleDisplayManager.Instance?.ShowPlayerCastle((int)myCastle);
        }
    }

    void OnLocalShieldChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateShieldLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateShieldLocalPlayer(_new, _old);
    }

    void OnLocalRedManaChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateRedManaLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateRedManaLocalPlayer(_new, _old);

        OnManaUpdated?.Invoke();
    }

    void OnLocalGreenManaChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateGreenManaLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateGreenManaLocalPlayer(_new, _old);

        OnManaUpdated?.Invoke();
    }

    void OnLocalBlueManaChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateBlueManaLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateBlueManaLocalPlayer(_new, _old);

        OnManaUpdated?.Invoke();
    }

    void OnLocalRedIncomeChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateRedIncomeLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateRedIncomeLocalPlayer(_new, _old);
    }

    void OnLocalGreenIncomeChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateGreenIncomeLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateGreenIncomeLocalPlayer(_new, _old);
    }

    void OnLocalBlueIncomeChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateBlueIncomeLocalPlayer(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateBlueIncomeLocalPlayer(_new, _old);
    }

    void OnOpponentHealthChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateHealthOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateHealthOpponent(_new, _old);
        // The opponent is found by scanning every Player in the scene for another object with the
        // same matchID. The result is null when this copy has no current match.
        var opponent = FindObjectsOfType<Player>().FirstOrDefault(p => p != this && currentMatch != null && p.currentMatch?.matchID == currentMatch.matchID);
        if (opponent != null && opponent.myCastle != CastleState.Offline && opponent.myCastle != CastleState.Dead)
        {
            CastleBattleDisplayManager.Instance?.ShowOpponentCastle((int)opponent.myCastle);
        }
    }
    void OnOpponentShieldChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateShieldOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateShieldOpponent(_new, _old);
    }

    void OnOpponentRedManaChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateRedManaOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateRedManaOpponent(_new, _old);
    }

    void OnOpponentGreenManaChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateGreenManaOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateGreenManaOpponent(_new, _old);
    }

    void OnOpponentBlueManaChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateBlueManaOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateBlueManaOpponent(_new, _old);
    }

    void OnOpponentRedIncomeChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateRedIncomeOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateRedIncomeOpponent(_new, _old);
    }

    void OnOpponentGreenIncomeChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateGreenIncomeOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateGreenIncomeOpponent(_new, _old);
    }

    void OnOpponentBlueIncomeChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        GameStatsUIManager.Instance?.UpdateBlueIncomeOpponent(_new, _old);
        SpectatorStatsUiManager.Instance?.UpdateBlueIncomeOpponent(_new, _old);
    }

    /// <summary>
    /// Has no owner check, so it runs on every copy. Offline is drawn on the opponent side and any
    /// other value on the player side: for example, 3 gives ShowPlayerCastle(3) and Offline gives
    /// ShowOpponentCastle(-2).
    /// </summary>
    void OnCastleChanged(CastleState _old, CastleState _new)
    {
        if (_new == CastleState.Offline)
        {
            CastleBattleDisplayManager.Instance?.ShowOpponentCastle((int)_new);
            return;
        }
        CastleBattleDisplayManager.Instance?.ShowPlayerCastle((int)_new);
    }

    void OnPlayerTurnChanged(int _old, int _new)
    {
        if (!isLocalPlayer) return;
        SpectatorStatsUiManager.Instance?.UpdateUIPlayerTurn(_new);
    }

    void OnDomainWalletSync(string _old, string _new)
    {
        // Raised on every copy, local or not, with the new name.
        OnDomainWalletChanged?.Invoke(_new);
    }

    void OnSpectatorMatchIdChanged(string _old, string _new)
    {
        // An empty or null id gives no SpectatorMatch, and any other id builds a new one.
        spectatorMatch = string.IsNullOrEmpty(_new) ? null : new SpectatorMatch(_new);
        if (isLocalPlayer)
        {
            if (!string.IsNullOrEmpty(_new))
            {
                ShowCastlesForSpectator();
            }
        }
    }

    void OnPlayerCountChanged(int _old, int _new)
    {
        OnlineUpdater.Instance?.UpdateOnlineCount(_new);
    }

    void OnSpectatorCountChanged(int _old, int _new)
    {
        // A player in a full match sees the count in the game UI, and a spectator sees it in the
        // spectator UI; any other copy ignores it.
        if (isLocalPlayer && currentMatch != null && currentMatch.matchFull)
        {
            GameCardUIManager.Instance?.UpdateSpectatorCount(_new);
        }
        else if (isLocalPlayer && spectatorMatch != null)
        {
            SpectatorCardUIManager.Instance?.UpdateSpectatorCount(_new);
        }
    }

    [ClientRpc]
    public void RpcUpdateMatchList(List<Match> matches)
    {
        if (isLocalPlayer)
        {
            MatchTableManager.Instance?.UpdateMatchTable(matches);
        }
    }

    [Command]
    public void CmdSendPlayerChoice(int index)
    {
        _localMatchManager.PrepareMatch(walletName, index);
    }

    [ClientRpc]
    public void RpcHiddenStonePanel()
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.HideStoneGamePanel();
        }
    }

    [TargetRpc]
    public void TargetShowStonePanel(int stoneTime, int choiceState)
    {
        if (isLocalPlayer)
        {
            DialogManager.Instance?.ShowStoneGamePanel(stoneTime, choiceState);
        }
    }

    [ClientRpc]
    public void RpcReloadStonePanel(int stoneTime)
    {
        if (isLocalPlayer)
        {
            StoneGame.Instance?.ReloadChoose(stoneTime);
        }
    }

    [ClientRpc]
    public void RpcAnimateSpectatorOpponentCardPlay(int index)
    {
        if (!isLocalPlayer) return;
        if (SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.AnimateOpponentCardPlay(index);
    }

    [ClientRpc]
    public void RpcAnimateSpectatorPlayerCardPlay(int index)
    {
        if (!isLocalPlayer) return;
        if (SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.AnimatePlayerCardPlay(index);
    }

    [ClientRpc]
    public void RpcUpdateGameStats(int turn, int serverTime, string wallet)
    {
        if (!isLocalPlayer) return;

        // The same routing is used: a full match goes to the game stats, watching goes to the
        // spectator stats, and neither does nothing.
        if (currentMatch != null && currentMatch.matchFull)
        {
            if (!GameStatsUIManager.Instance) return;

            GameStatsUIManager.Instance.UpdateServerTurn(turn, serverTime, wallet);
        }
        else if (spectatorMatch != null)
        {
            if (!SpectatorStatsUiManager.Instance) return;

            SpectatorStatsUiManager.Instance.UpdateServerTurn(turn, serverTime, wallet);
        }
    }

    [ClientRpc]
    public void RpcUpdateDeckCount(int count)
    {
        if (isLocalPlayer)
        {
            GameCardUIManager.Instance?.UpdateDeckCount(count);
        }
    }

    [ClientRpc]
    public void RpcUpdateMatchBet(int bet)
    {
        if (isLocalPlayer)
        {
            GameCardUIManager.Instance?.UpdateBet(bet);
        }
    }

    public void PlaceLocalCardOnTable(string cardId)
    {
        // Follows the same rule as DropLocalCard: ids not in the synced hand are placed by the UI
        // alone.
        if (HandCards.Contains(cardId)) CmdPlaceLocalCardOnTable(cardId);
        else
        {
            if (GameCardUIManager.Instance == null) return;
            GameCardUIManager.Instance.PlacedLocalCardOnTable(cardId);
        }
    }

    [Command]
    void CmdPlaceLocalCardOnTable(string cardId)
    {
        _localMatchManager.PlaceLocalCardOnTable(cardId);
    }

    [ClientRpc]
    public void RpcRequestUserChoice(Ability ability) {
        if (!isLocalPlayer) {
            return;
        }

        // Set the button options
        // first one
        var localizedSubTitle = LocalizationManager.Instance.GetLocalizedValue(ability.choices[0].subtitle);
        // Needs at least three choices. The text set is the second TMP text under each button,
        // counting inactive ones; it gets the title and the localized subtitle.
        buttonChooseRed.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[1].text = ability.choices[0].title + " " + localizedSubTitle;
        
        // second one
        localizedSubTitle = LocalizationManager.Instance.GetLocalizedValue(ability.choices[1].subtitle);
        buttonChooseGreen.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[1].text = ability.choices[1].title + " " + localizedSubTitle;
        
        // third one
        localizedSubTitle = LocalizationManager.Instance.GetLocalizedValue(ability.choices[2].subtitle);
        buttonChooseBlue.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)[1].text = ability.choices[2].title + " " + localizedSubTitle;

        // Add the buttons listeners
        buttonChooseRed.onClick.RemoveAllListeners();
        // Old listeners are removed so that a repeated request does not fire several choices at
        // once.
        buttonChooseGreen.onClick.RemoveAllListeners();
        buttonChooseBlue.onClick.RemoveAllListeners();

        // The red, green and blue buttons map to choices 0, 1 and 2 in that order.
        buttonChooseRed.onClick.AddListener(() => OnChoiceMade(ability.choices[0]));
        buttonChooseGreen.onClick.AddListener(() => OnChoiceMade(ability.choices[1]));
        buttonChooseBlue.onClick.AddListener(() => OnChoiceMade(ability.choices[2]));

        choicePanel.SetActive(true);
    }

    void OnChoiceMade(Ability ability)
    {
        // The choice is sent before the panel hides.
        CmdOnChooseMade(ability);
        choicePanel.SetActive(false);
    }

    [Command]
    void CmdOnChooseMade(Ability ability) {
        _localMatchManager.ChooseAbility(ability);
    }

    public bool CanPayMana(Card card)
    {
        if (card == null) return false;
        // Compares the mana of the card's own color with its cost. For example, a Red card costing
        // 3 with 2 red mana gives false; a null card or any other type gives false too.
        return card.type switch
        {
            CardType.Red   => playerRedMana >= card.coast,
            CardType.Green => playerGreenMana >= card.coast,
            CardType.Blue  => playerBlueMana >= card.coast,
            _              => false,
        };
    }

    public int GetCardIndexById(string cardId)
    {
        // A linear scan that returns the first matching index, so duplicates give the earliest
        // one, and -1 when the id is absent.
        for (var i = 0; i < HandCards.Count; i++)
        {
            if (HandCards[i] == cardId) return i;
        }
        return -1;
    }

    public void SurrenderTheMatch() => CmdSurrenderTheMatch();

    public void SkipTurn() => CmdSkipTurn();

    public void SetTurn(bool myTurn)
    {
        // Server side: writes the server's value, then sends the same value to every client copy.
        MyTurn = myTurn;
        RpcSetTurn(myTurn);
    }

    [ClientRpc]
    void RpcSetTurn(bool myTurn) {
        MyTurn = myTurn;
        if (!isLocalPlayer) {
            return;
        }

        // The owning client also closes the choice panel and discard mode, so a new turn starts
        // with normal hand input.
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
    public void CmdLeaveSpectatorMatch() {
        // Reset spectator's fields
        spectatorMatch = null;
        // Spectator state is cleared first. HandleSpectatorDisconnected must run before
        // ResetNetworkMatch, which sets _localMatchManager to null.
        NetworkspectatorMatchId = null;
        _bottomWallet = null;
        _topWallet = null;
        NetworkspectatorCount = 0;

        // Handle the disconnect in server-side
        _localMatchManager?.HandleSpectatorDisconnected(connectionToClient);

        // Resets the network match
        ResetNetworkMatch();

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
    public void CmdSendSmile(int index) {
        // Check if match is valid
        if (currentMatch == null || !currentMatch.inMatch) {
            return;
        }

        // True when the sender is the first wallet of the match; spectators use it to pick the
        // side.
        bool player = currentMatch.wallets[0].walletName == walletName;

        RpcReceiveSmile(index, player);
    }

    /// <summary>
    /// Receives smile sent by the command method for this and your opponent's clients
    /// </summary>
    /// <param name="index">Emote index</param>
    [ClientRpc]
    public void RpcReceiveSmile(int index, bool player) {
        // On the sender's own client this copy is local and shows the emote as sent. On the
        // opponent's client the same copy is not local, so there it shows as received from the
        // opponent.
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
        if (LocalPlayer?.spectatorMatch != null && SpectatorCardUIManager.Instance) {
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
    void CmdCheckClientVersion(string clientVersion) => ServerCheckClientVersion(clientVersion);

    void ServerCheckClientVersion(string clientVersion)
    {
        List<string> serverVersion = new(){"1.4.0"};

        // if the client version is supported, update the table
        if (serverVersion.Contains(clientVersion))
        {
            MatchMaker.Instance?.UpdateLocalTableUI(this);
        }
        else if(serverVersion.Contains("maintained"))
        {
            TargetMaintenanceWork();
        }
        else
        {
            TargetVersionMismatch();
        }
    }

    [ClientRpc]
    public void RpcSpawnSpectatorOpponentHand(int countCards)
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.SpawnOpponentCard(countCards);
    }

    [ClientRpc] public void RpcSpawnSpectatorPlayerHand(int countCards)
    {
        if (!isLocalPlayer) return; 
        if(SpectatorCardUIManager.Instance == null) return;
        SpectatorCardUIManager.Instance.SpawnPlayerCard(countCards);
    }
    [Command]
    public void CmdRegisterSpectatorToMatch(string matchId)
    {
        // A player already in a full match cannot register as a spectator.
        if (currentMatch != null && currentMatch.matchFull)
        {
            return; // Game must not be full
        }
        RegisterSpectatorToMatch(matchId);
    }
    [ClientRpc]
    public void RpcSetSyncHookSpectatorMatch()
    {
        if (!isLocalPlayer) return;
        // Same remove-then-add step as RpcSetSyncHookMatch, so only one subscription stays.
        SpectatorTableCards.Callback -= OnSpectatorTableCardsChanged;
        SpectatorTableCards.Callback += OnSpectatorTableCardsChanged; 
    }
    [TargetRpc]
    public void TargetUpdateUIAfterSpectatorSync()
    {
        if (SpectatorStatsUiManager.Instance != null) {
            SpectatorStatsUiManager.Instance.InitializeStats();
        }
    }
    [TargetRpc]
    public void TargetLoadingSpectatorScene(MatchType matchType)
    {
        if (!isLocalPlayer) return;
        DialogManager.Instance?.HideAllPanels();
        DialogManager.Instance?.HideUtilityThirdWeb();
        if (MatchLoader.Instance)
            StartCoroutine(MatchLoader.Instance.LoadSpectatorReplacingCurrent(matchType));
    }
    
 
    [ClientRpc] public void RpcUpdateSpectatorPlayerWallet(string wallet)
    {
        if (!isLocalPlayer)
            return;
        if(!SpectatorStatsUiManager.Instance) return;

        // Sets the bottom wallet for the spectator castle lookups.
        _bottomWallet = wallet;
        SpectatorStatsUiManager.Instance.UpdateLocalWallet(wallet);
    }

    [Command]
    public void CmdSetWalletName(string walletAddress)
    {
        // Set before the reconnection starts; the task is discarded and handles its own errors.
        walletName = walletAddress;
        // Start async work and ignore the returned task. No need for await here.
        _ = ReconnectAfterConnectionAsync(walletAddress);
    }

    private IEnumerator RefreshMatchIdRoutine()
    {
        // The match id is empty for one frame, then replaced by a new random Guid.
        _networkMatch.matchId = Guid.Empty;
        yield return null;
        _networkMatch.matchId = Guid.NewGuid();
    }

    [Command]
    public void CmdSetGuestAccount(bool isGuestAccount)
    {
        guestAccount = isGuestAccount;
    }

    [Command]
    public void CmdResetMatch()
    {
        // Clears the match on the owning client's copy and on the server.
        RpcSetMatch(null);
        currentMatch = null;
    }

    [Server]
    public void ResetMatch()
    {
        currentMatch = null;
    }

    [Server]
    public void SetMatchId(string matchId)
    {
        _networkMatch.matchId = matchId.ToGuid();
    }

    [Command]
    public void CmdSyncCastle(CastleState castleState)
    {
        if (castleState == null)
        {
            Debug.LogError($"CastleState is null for player {walletName}");
            return;
        }
        myCastle = castleState;
    }

    public void UpdateAmber()
    {
        // Fire-and-forget: the task is discarded, and nothing runs when AmberManager has no
        // instance.
        _ = AmberManager.Instance?.FetchAmberAsync(walletName);
    }

    [Server]
    private void RegisterSpectatorToMatch(string matchId)
    {
        MatchMaker.Instance?.RegisterSpectatorForMatch(matchId, this, connectionToClient);
    }

    private async void ShowCastlesForSpectator()
    {
        // Needs both wallets. After the await, it draws nothing if the lookup returned null or the
        // castle manager is gone.
        if (string.IsNullOrEmpty(_bottomWallet) || string.IsNullOrEmpty(_topWallet)) return;

        var castles = await ProfileService.GetSelectedCastlesAsync(_bottomWallet, _topWallet);
        if (castles == null || !SpectatorCastleBattleManager.Instance) return;

        SpectatorCastleBattleManager.Instance.ShowPlayerCastle(castles.playerCastle);
        SpectatorCastleBattleManager.Instance.ShowOpponentCastle(castles.opponentCastle);
    }

    /// <summary>
    /// Only add, clear and remove-at are handled; any other operation leaves the hand UI unchanged.
    /// </summary>
    void OnHandCardsChanged(SyncList<string>.Operation op, int index, string oldItem, string newItem)
    {
        switch (op)
        {
            case SyncList<string>.Operation.OP_ADD:
                // The cards of TargetInitHand are on screen already.
                if (_addsRemaining > 0)
                {
                    _addsRemaining--;
                    // Any init add also cancels the pending clear skip.
                    _ignoreOneClear = false;
                    return;
                }
                pendingCards.Add(newItem);
                if (!isAddingCards)
                {
                    isAddingCards = true;
                    StartCoroutine(WaitForAllCardsAdded());
                }
                break;
            case SyncList<string>.Operation.OP_CLEAR:
                // The first clear after TargetInitHand is skipped so the hand it just drew is not
                // wiped.
                if (_ignoreOneClear)
                {
                    _ignoreOneClear = false;
                    return;
                }
                GameCardUIManager.Instance?.RemoveCardLocalAll();
                break;
            case SyncList<string>.Operation.OP_REMOVEAT:
                // The index is taken to match the order of the hand UI.
                GameCardUIManager.Instance?.RemoveCardByIndex(index);
                break;
        }
    }

    void OnTableCardsChanged(SyncList<string>.Operation op, int index, string oldItem, string newItem)
    {
        switch (op)
        {
            case SyncList<string>.Operation.OP_ADD:
                GameCardUIManager.Instance?.SpawnTableCard(newItem);
                break;
            case SyncList<string>.Operation.OP_CLEAR:
                GameCardUIManager.Instance?.RemoveCardOnTable();
                break;
        }
    }

    void OnSpectatorTableCardsChanged(SyncList<string>.Operation op, int index, string oldItem, string newItem)
    {
        switch (op)
        {
            case SyncList<string>.Operation.OP_ADD:
                SpectatorCardUIManager.Instance?.SpawnTableCard(newItem);
                break;
            case SyncList<string>.Operation.OP_CLEAR:
                SpectatorCardUIManager.Instance?.RemoveCardOnTable();
                break;
        }
    }

    #region Sync Var Setters
    /// <summary>
    /// Server code writes these properties to change a SyncVar and run its hook; writing the field
    /// directly changes the value without calling the hook.
    /// </summary>
    public int NetworkplayerHealth { get => playerHealth; set => SetSyncVar(ref playerHealth, value, OnLocalHealthChanged); }
    public int NetworkplayerShield { get => playerShield; set => SetSyncVar(ref playerShield, value, OnLocalShieldChanged); }
    public int NetworkplayerRedMana { get => playerRedMana; set => SetSyncVar(ref playerRedMana, value, OnLocalRedManaChanged); }
    public int NetworkplayerGreenMana { get => playerGreenMana; set => SetSyncVar(ref playerGreenMana, value, OnLocalGreenManaChanged); }
    public int NetworkplayerBlueMana { get => playerBlueMana; set => SetSyncVar(ref playerBlueMana, value, OnLocalBlueManaChanged); }
    public int NetworkplayerRedIncome { get => playerRedIncome; set => SetSyncVar(ref playerRedIncome, value, OnLocalRedIncomeChanged); }
    public int NetworkplayerGreenIncome { get => playerGreenIncome; set => SetSyncVar(ref playerGreenIncome, value, OnLocalGreenIncomeChanged); }
    public int NetworkplayerBlueIncome { get => playerBlueIncome; set => SetSyncVar(ref playerBlueIncome, value, OnLocalBlueIncomeChanged); }
    public int NetworkopponentHealth { get => opponentHealth; set => SetSyncVar(ref opponentHealth, value, OnOpponentHealthChanged); }
    public int NetworkopponentShield { get => opponentShield; set => SetSyncVar(ref opponentShield, value, OnOpponentShieldChanged); }
    public int NetworkopponentRedMana { get => opponentRedMana; set => SetSyncVar(ref opponentRedMana, value, OnOpponentRedManaChanged); }
    public int NetworkopponentGreenMana { get => opponentGreenMana; set => SetSyncVar(ref opponentGreenMana, value, OnOpponentGreenManaChanged); }
    public int NetworkopponentBlueMana { get => opponentBlueMana; set => SetSyncVar(ref opponentBlueMana, value, OnOpponentBlueManaChanged); }
    public int NetworkopponentRedIncome { get => opponentRedIncome; set => SetSyncVar(ref opponentRedIncome, value, OnOpponentRedIncomeChanged); }
    public int NetworkopponentGreenIncome { get => opponentGreenIncome; set => SetSyncVar(ref opponentGreenIncome, value, OnOpponentGreenIncomeChanged); }
    public int NetworkopponentBlueIncome { get => opponentBlueIncome; set => SetSyncVar(ref opponentBlueIncome, value, OnOpponentBlueIncomeChanged); }
    public CastleState NetworkmyCastle { get => myCastle; set => SetSyncVar(ref myCastle, value, OnCastleChanged); }
    public int NetworkplayerTurn { get => playerTurn; set => SetSyncVar(ref playerTurn, value, OnPlayerTurnChanged); }
    public string NetworkwalletName { get => walletName; set => SetSyncVar(ref walletName, value); }
    public string NetworkdomainWallet { get => domainWallet; set => SetSyncVar(ref domainWallet, value, OnDomainWalletSync); }
    public bool NetworkguestAccount { get => guestAccount; set => SetSyncVar(ref guestAccount, value); }
    public Match NetworkcurrentMatch { get => currentMatch; set => SetSyncVar(ref currentMatch, value); }
    public string NetworkspectatorMatchId { get => spectatorMatchId; set => SetSyncVar(ref spectatorMatchId, value, OnSpectatorMatchIdChanged); }
    public int NetworkplayerCount { get => playerCount; set => SetSyncVar(ref playerCount, value, OnPlayerCountChanged); }
    public int NetworkspectatorCount { get => spectatorCount; set => SetSyncVar(ref spectatorCount, value, OnSpectatorCountChanged); }
    public bool NetworkhasSyncedCastle { get => hasSyncedCastle; set => SetSyncVar(ref hasSyncedCastle, value); }

    // A SyncVar is set through its Network property: when the value changes, the field takes it and
    // the hook is called with (old, new).
    private void SetSyncVar<T>(ref T field, T value, Action<T, T> hook = null)
    {
        // Equal values return early: health 20 set to 20 calls no hook, while 20 set to 15 calls
        // OnLocalHealthChanged(20, 15).
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        T old = field;
        field = value;
        hook?.Invoke(old, value);
    }
    #endregion
}
