using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Mirror;
using System.Collections.Generic;
using Newtonsoft.Json;
using Thirdweb;
using Thirdweb.Examples;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;
using Model;

public partial class Player : NetworkBehaviour
{
    // SYNCVARS START
    // Player stats
    [SyncVar] private int playerHealth = 20;
    [SyncVar] private int playerShield = 0;
    [SyncVar] private int playerRedMana = 3;
    [SyncVar] private int playerGreenMana = 3;
    [SyncVar] private int playerBlueMana = 3;
    [SyncVar] private int playerRedIncome = 3;
    [SyncVar] private int playerGreenIncome = 3;
    [SyncVar] private int playerBlueIncome = 3;

    // Opponent stats
    [SyncVar] private int opponentHealth = 20;
    [SyncVar] private int opponentShield = 0;
    [SyncVar] private int opponentRedMana = 3;
    [SyncVar] private int opponentGreenMana = 3;
    [SyncVar] private int opponentBlueMana = 3;
    [SyncVar] private int opponentRedIncome = 3;
    [SyncVar] private int opponentGreenIncome = 3;
    [SyncVar] private int opponentBlueIncome = 3;

    [SyncVar(hook = nameof(OnMyCastleChanged))] private CastleState myCastle;

    // Game State statistics
    [SyncVar(hook = nameof(OnPlayerTurnChanged))] public int playerTurn = 0;

    // Login statistics
    [SyncVar] public string walletName = null;
    [SyncVar(hook = nameof(OnDomainWalletChanged))] public string domainWallet = null;
    [SyncVar] public bool guestAccount = false;
    [SyncVar] public string firebaseToken = null;

    // Current match statistics
    [SyncVar] public Match currentMatch;
    [SyncVar(hook = nameof(OnSpectatorMatchIdChanged))] public string spectatorMatchId = null;

    // Matchmaking statistics
    [SyncVar(hook = nameof(OnPlayerCountChanged))] private int playerCount = 0;
    [SyncVar(hook = nameof(OnSpectatorCountChanged))] private int spectatorCount = 0;
    [SyncVar] public bool hasSyncedCastle = false;

    // SYNCVARS END

    #region SERVER CODE 

    [Command]
    public void CmdSetWalletName(string walletAddress)
    {
        walletName = walletAddress;
        // Start async work and ignore the returned task. No need for await here.
        _ = ReconnectAfterConnectionAsync(walletAddress);
    }

    private async Task ReconnectAfterConnectionAsync(string walletAddress)
    {
        try
        {
            walletName = walletAddress;
            // Fetch domainWallet start
            string name = await UDService.GetDomainAsync(walletAddress);
            domainWallet = name;
            if (domainWallet == walletAddress)
            {
                domainWallet = string.Empty;
            }
            // Fetch domainWallet end
            // Check if player is already on another client
            foreach (var conn in NetworkServer.connections.Values)
            {
                if (conn == null || conn.identity == null) continue;

                // Make sure not to check the current connection
                if (conn == connectionToClient) continue;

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
                        player.spectatorMatchId = null;

                        player.RpcSetMatch(null);
                        player.walletName = string.Empty;
                        player.domainWallet = string.Empty;
                    }
                }
            }

            if (MatchMaker.Instance.IsPlayerInMatch(walletAddress))
            {
                MatchMaker.Instance?.ReconnectToMatch(this.walletName, this, connectionToClient);
            }
            else
            {
                RpcOnStartLobby();
            }
        }
        catch (Exception e)
        {
            domainWallet = string.Empty;
            Debug.LogError($"Error in ReconnectAfterConnectionAsync: {e.Message}");
        }   
    }

    private IEnumerator RefreshMatchIdRoutine()
    {
        _networkMatch.matchId = Guid.Empty;
        yield return null;
        _networkMatch.matchId = Guid.NewGuid();
    }

    [Command]
    public void CmdSetGuestAccount(bool isGuestAccount)
    {
        guestAccount = isGuestAccount;
    }

    [TargetRpc]
    public void RpcOnStartLobby()
    {
        GameManager.Instance?.OnStartLobby();
    }

    [TargetRpc]
    public void RpcSwitchClient()
    {
        GameManager.Instance?.SwitchClient();
    }

    [Command]
    public void CmdFindMatch()
    {
        MatchMaker.Instance?.FindMatch(walletName, this);
    }

    [Command]
    public void CmdSetMatch(MatchClassMirror match)
    {
        currentMatch = MatchMaker.Instance?.SetMatch(walletName, match);
    }

    [Command]
    public void CmdResetMatch()
    {
        RpcSetMatch(null);
        currentMatch = null;
    }

    [Server]
    public void ResetMatch()
    {
        currentMatch = null;
    }

    [Command]
    public void CmdStartHost()
    {
        MatchMaker.Instance?.StartHost(this);
    }

    [Command]
    public void CmdQuickMatch()
    {
        MatchMaker.Instance?.QuickMatch(walletName, this);
    }

    [Command]
    public void CmdInviteFriend(string friendName)
    {
        MatchMaker.Instance?.InviteFriend(walletName, friendName, this);
    }

    [Server]
    public void NotifyFriendOfMatch(string friendName, string matchId)
    {
        Debug.Log($"Notifying friend: {friendName} on player {walletName} has invited you to match with ID: {matchId}");
        CustomNetworkManager.singleton.NotifyFriend(friendName, matchId);
    }

    [Server]
    public void SetMatchId(string matchId)
    {
        _networkMatch.matchId = new(matchId.ToGuid().ToByteArray());
    }
    
    [Server]
    public void SendFirebaseTokenToDB(string publicWalletAddress, string firebaseTokenString)
    {
        if (guestAccount == false)
        {
            string docPath = $"users/{publicWalletAddress}";
            Dictionary<string, object> docData = new()
            {
                { "firebaseToken", firebaseTokenString }
            };
            _ = FirebaseManager.Instance.PatchDocument(docPath, docData);
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdRequestPendingInvites(string walletAddress)
    {
        _ = FetchPendingInvitesFromFirestore(walletAddress, connectionToClient);
    }

    [Command]
    public void CmdCancelMatchFriend()
    {
        if (_networkMatch.matchId != System.Guid.Empty)
        {
            MatchMaker.Instance?.ReduceMatchCount(currentMatch.matchId);
        }
        RpcSetMatch(null);
        currentMatch = null;
    }

    [Command]
    public void CmdQuitGame(){
        ClearAllPlayerInvites(walletName);
        if (_networkMatch.matchId != System.Guid.Empty)
        {
            MatchMaker.Instance.ReduceMatchCount(_networkMatch.matchId);
        }
        MatchMaker.Instance.spectatorMatches.Remove(walletName);
        MatchMaker.Instance.spectatorMatchList.SyncList.Remove(GetMatchWithId(spectatorMatchId.ToGuid()));
        spectatorMatch = null;
        spectatorMatchId = null;
        ResetAllPlayerVariables();
        RpcSetMatch(null);
        currentMatch = null;
    }

    //Friends
    [Server]
    public async Task FetchPendingInvitesFromFirestore(string walletAddress, NetworkConnection targetConnection)
    {
        string path = $"users/{walletAddress}";
        string pendingInvitesPath = "pendingInvites";

        try
        {
            // Fetch pendingInvites from Firestore
            var pendingInvitesList = await FirebaseManager.Instance.ReadPendingInvites(path, pendingInvitesPath);

            // Convert pendingInvites Firestore value to a format suitable for Mirror TargetRpc
            List<(string friendName, string lobbyId, long timestamp)> invites = new();

            if (pendingInvitesList != null && pendingInvitesList.ArrayValue.Values.Count > 0)
            {
                // Iterate through the array of pending invites
                foreach (var inviteValue in pendingInvitesList.ArrayValue.Values)
                {
                    // Each inviteValue is a MapValue containing friendName, lobbyId, and timestamp
                    var inviteMap = inviteValue.MapValue.Fields;

                    // Safely get friendName, lobbyId, and timestamp from the map
                    string friendName = inviteMap.ContainsKey("friendName") ? inviteMap["friendName"].StringValue : "";
                    string lobbyId = inviteMap.ContainsKey("lobbyId") ? inviteMap["lobbyId"].StringValue : "";
                    long timestamp = inviteMap.ContainsKey("timestamp") ? inviteMap["timestamp"].IntegerValue : 0;

                    // Add the invite to the list (or handle each invite individually if needed)
                    invites.Add((friendName, lobbyId, timestamp));
                }

                // Send the pending invites to the client without unnecessary serialization
                TargetReceivePendingInvites(targetConnection, invites.ToArray());
            }
            else
            {
                // No pending invites found, send an empty list to the client
                TargetReceivePendingInvites(targetConnection, new (string, string, long)[] { });
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Failed to fetch pending invites for wallet {walletAddress} from Firestore, error message: {ex.Message}");
            TargetReceivePendingInvites(targetConnection, new (string, string, long)[] { });
        }
    }

    [Command(requiresAuthority = false)] // Allow clients to call server command to cancel an invite
    public async void CancelNotification(int index)
    {
        string path = $"users/{walletName}";
        // Fetch pendingInvites from Firestore
        var pendingInvitesList = await FirebaseManager.Instance.ReadPendingInvites(path, "pendingInvites");

        if (pendingInvitesList == null)
        {
            Debug.LogError("No pending invites found.");
            return;
        }

        // Ensure the index is valid
        if (index < 0 || index >= pendingInvitesList.ArrayValue.Values.Count)
        {
            Debug.LogError($"Invalid index: {index}");
            return;
        }

        // Step 1: Remove the item at the specified index
        var updatedInvites = pendingInvitesList.ArrayValue.Values
            .Where((_, i) => i != index) // Only remove the invite at the given index
            .ToList();

        Dictionary<string, object> docData = new()
        {
            {
                "pendingInvites", new List<Dictionary<string, object>>()  // Create a list containing one record
                {
                    new Dictionary<string, object>
                    {
                        { "arrayValue", new Dictionary<string, object>
                            {
                                { "values", updatedInvites.Select(val => new Dictionary<string, object>
                                    {
                                        { "mapValue", new Dictionary<string, object>
                                            {
                                                { "fields", val.MapValue.Fields }
                                            }
                                        }
                                    }).ToArray()
                                }
                            }
                        }
                    }
                }
            }
        };
        await FirebaseManager.Instance.PatchDocument(path, docData);
    }
    
    #endregion

    #region CLIENT CODE

    private void OnDomainWalletChanged(string oldDomainWallet, string newDomainWallet)
    {
        GameManager.Instance?.OnNameChanged(newDomainWallet);
    }

    private void OnPlayerTurnChanged(int oldPlayerTurn, int newPlayerTurn)
    {
        if (newPlayerTurn == AmberManager.Instance.playerIndex)
        {
            GameManager.Instance.OnPlayerTurn();
        }
    }

    private void OnMyCastleChanged(CastleState oldCastle, CastleState newCastle)
    {
        GameManager.Instance?.CreateCastle(newCastle);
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

    // PLAYER SYNCCASTLE THIS IS NOT BEING USED 
    [Server]
    public void CheckOpponentSyncCastle()
    {
        if (!currentMatch.isHost)
        {
            return;
        }
        List<Player> players = MatchMaker.Instance.GetOnlinePlayersInMatch(currentMatch.matchId);
        if (players.Count != 2)
        {
            return;
        }
        if (players[0].hasSyncedCastle && players[1].hasSyncedCastle)
        {
            SendReadyToStartGame();
        }
    }

    [ClientRpc]
    public async void RpcUpdateStatistics(byte[] publicKey)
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

    private void OnPlayerCountChanged(int oldCount, int newCount)
    {
        if (this != null)
        {
            MatchMaker.Instance?.UpdatePlayerCount(this, newCount);
        }
    }

    private void OnSpectatorCountChanged(int oldCount, int newCount)
    {
        if (this != null)
        {
            MatchMaker.Instance?.UpdateSpectatorCount(this, newCount);
        }
    }

    [TargetRpc]
    public void RpcSetMatch(MatchClassMirror match)
    {
        // We need to send the match object because the SyncVar is not syncing properly
        GameManager.Instance.SetCurrentMatch(match);
        GameManager.Instance?.OnMatchChanged(match);
    }

    [TargetRpc]
    public void RpcCancelInvite(int index)
    {
        GameManager.Instance.menuController.RemoveInvite(index);
    }

    [Server]
    private void SelectUsernameMenu(){
        RpcSelectUsernameMenu();
    }

    [Server]
    private void OnDestroy()
    {
        if (isServer && _networkMatch.matchId != System.Guid.Empty)
        {
            MatchMaker.Instance?.ReduceMatchCount(_networkMatch.matchId);
        }
    }

    // NOTE: Host Leaving the game causes a disconnect for all other players
    [Server]
    public override void OnStartServer()
    {
        NetworkManager.OnDestroyed += OnDestroy;
        hasSyncedCastle = false;
        AmberManager.Instance.hasFetchedAmber = false;
    }

    [Server]
    public override void OnStopServer()
    {
        // Prevents the server from trying to clean up after itself when it shuts down
        // This is necessary to prevent the server from trying to clean up after itself during shutdown
        if (this == null)
        {
            return;
        }
        if (isServer && _networkMatch.matchId != System.Guid.Empty)
        {
            MatchMaker.Instance?.ReduceMatchCount(_networkMatch.matchId);
        }
    }

    [ClientRpc]
    private void RpcSelectUsernameMenu(){
        GameManager.Instance?.SelectUsernameMenu();
    }
    #endregion
}
