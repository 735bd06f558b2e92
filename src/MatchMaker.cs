/*
 * Keeps the server's list of matches, with one spawned MatchManager per match ID, and sends that
 * list to every connected client. Crypto matches come from polling the operator service every five
 * seconds. Each changed JSON payload creates new matches, adds a second player to open ones, and
 * tears down crypto matches that no longer appear. Free and agent matches are created on player
 * request; their search, reservation and cancellation run under _matchLock, so two callers cannot
 * take the same open free slot. Join requests sit on the match, each with a timeout coroutine
 * keyed by match ID and wallet. FinishGame sends a finished match to the teardown for its type and
 * queues crypto matches for settlement.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using Model;
using Thirdweb.Examples.Scripts.Utils;


public class MatchMaker : NetworkBehaviour
{
    /// <summary>
    /// Set by the first instance that survives Awake, so other objects reach the matchmaker without
    /// a scene reference.
    /// </summary>
    public static MatchMaker Instance;

    /// <summary>
    /// Instantiated by SpawnAgentOld, which gives it team 1 in ProcessGameAgent.
    /// </summary>
    [SerializeField]
    private GameObject cardGameAgentPrefabOld = null;

    /// <summary>
    /// Instantiated both by RegisterAgentInMatch for player-versus-agent matches and by
    /// SpawnAgentNew.
    /// </summary>
    [SerializeField]
    private GameObject cardGameAgentPrefabNew = null;

    /// <summary>
    /// Instantiated once per match. Every creation path checks for a MatchManager component, except
    /// ProcessGameAgent; when it is missing, the new object is destroyed and the Match record is
    /// backed out.
    /// </summary>
    [SerializeField]
    private GameObject matchManagerPrefab = null;

    /// <summary>
    /// The records clients see. Entries are looked up by matchID, and wallets[0] is the creator:
    /// join requests, cancellations and timeouts index it without a length check.
    /// </summary>
    public List<Match> matches = new List<Match>();

    /// <summary>
    /// The last payload that was processed. A byte-identical payload is skipped, so an unchanged
    /// game list costs no rework.
    /// </summary>
    private string lastGamesJson;
    /// <summary>
    /// Stops StartMatchForAgent from running twice for one wallet. On success the flag stays until
    /// CancelAgentMatch removes it for every player in that match. Early exits and errors remove it
    /// at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> creatingMatchForPlayer = new ConcurrentDictionary<string, bool>();
    /// <summary>
    /// A match ID appears here only once its manager is spawned and initialized. Most operations
    /// need an entry here as well as in matches before they act.
    /// </summary>
    private readonly Dictionary<string, MatchManager> _currentMatches = new Dictionary<string, MatchManager>();
    /// <summary>
    /// Holds the timeout coroutine for each pending join request, keyed by GenerateRequestKey, so
    /// accepting or cancelling can stop it before it fires.
    /// </summary>
    private readonly Dictionary<string, Coroutine> _activeRequestTimers = new Dictionary<string, Coroutine>();
    /// <summary>
    /// Crypto match IDs that still need an end-game request. As a HashSet, a repeated FinishGame
    /// for the same ID is not queued twice.
    /// </summary>
    private readonly HashSet<string> _pendingClosures = new HashSet<string>();
    /// <summary>
    /// Free match IDs that are being removed. TryJoinFreeMatchAtomic skips them, so a joiner cannot
    /// reserve a match whose manager is about to be destroyed.
    /// </summary>
    private readonly HashSet<string> _cancelingMatches = new HashSet<string>();
    /// <summary>
    /// Guards matches, _currentMatches and _cancelingMatches on the free-match and agent-match
    /// paths.
    /// </summary>
    private readonly object _matchLock = new object();

    /// <summary>
    /// The fetch is async and can outlast the five-second tick. This flag stops a second request
    /// from starting while one is pending.
    /// </summary>
    private bool isFetching = false;
    /// <summary>
    /// True while EndGameLoop runs. FinishGame checks it so only one settlement loop drains
    /// _pendingClosures.
    /// </summary>
    private bool endGameLoopRunning = false;

    private void Awake()
    {
        // Outside the Local environment, the object is kept only where a server is active, so
        // client builds drop it straight away.
        if (EnvironmentManager.Current.name != "Local" && !NetworkServer.active)
        {
            Destroy(gameObject);
            return;
        }

        // Uses Unity's object truthiness, so an Instance that has already been destroyed counts as
        // absent and the new object takes over. Any later duplicate destroys itself.
        if (!Instance)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }


    public override void OnStartServer()
    {
        // Polling starts only on the server, and it runs for the lifetime of the object.
        StartCoroutine(FetchGamesLoop());
    }

    /// <summary>
    /// Each tick starts FetchGames without awaiting it. The loop keeps its fixed five-second
    /// rhythm, and isFetching skips ticks while a request is still pending.
    /// </summary>
    private IEnumerator FetchGamesLoop()
    {
        while (true)
        {
            if (!isFetching) FetchGames();
            yield return new WaitForSeconds(5f);
        }
    }

    /// <summary>
    /// Clears isFetching before comparing, so a null or unchanged payload still lets the next tick
    /// fetch again. Only a new, non-null payload is parsed and applied.
    /// </summary>
    private async void FetchGames()
    {
        isFetching = true;
        string json = await OperatorService.GetGamesAsync();
        isFetching = false;
        if (json == null || json == lastGamesJson) return;
        lastGamesJson = json;
        ProcessGamesData(JsonUtility.FromJson<GamesArray>(json));
    }

    [Server]
    public void ProcessGamesData(GamesArray data)
    {
        var activeMatchIDs = new List<string>();
        foreach (var matchDetails in data.games)
        {
            string matchID = matchDetails.id.ToString();
            activeMatchIDs.Add(matchID);
            ProcessGameDetails(matchDetails);
        }

        RemoveInactiveMatches(activeMatchIDs);
    }


    [Server]
    private void ProcessGameDetails(MatchData matchDetails)
    {
        string matchID = matchDetails.id.ToString();

        if (_currentMatches.ContainsKey(matchID))
        {
            var existingMatch = matches.FirstOrDefault(m => m.matchID == matchID);
            if (existingMatch == null) return;

            // An existing match is filled only when it is neither full nor finished, has a first
            // player, and the payload shows a real second player. A payload that lists the same
            // wallet on both sides is ignored.
            if (!existingMatch.matchFull
                && !existingMatch.matchFinished
                && !string.IsNullOrEmpty(matchDetails.player1)
                && matchDetails.player2 != GameConstants.Web3.NullAddress)
            {
                if (matchDetails.player1 == matchDetails.player2) return;

                if (_currentMatches.TryGetValue(matchID, out var currentManager))
                {
                    // The record is marked full before registration, so list refreshes and join
                    // checks during the start already see it as taken.
                    existingMatch.inMatch = true;
                    existingMatch.matchFull = true;
                    existingMatch.wallets.Add(new WalletEntry(matchDetails.player2, matchDetails.player2Domain));
                    RegisterAndStartMatch(currentManager, matchDetails.player2, matchDetails.player2Domain, existingMatch, matchDetails.player1);
                }
            }
            return;
        }

        // Drops everything after the first dot. For example, "10.5" becomes "10" and "25" stays
        // "25". The result must parse as an int further down, or the whole creation is undone.
        string betStr = matchDetails.stakes.Contains(".") ? matchDetails.stakes.Split('.')[0] : matchDetails.stakes;

        // A game without a first player produces no record, no manager and no notification.
        if (matchDetails.player1 == GameConstants.Web3.NullAddress)
        {
            return;
        }
        Match newMatch = new Match(matchID, betStr, matchDetails.player1, MatchType.Crypto, matchDetails.player1Domain);

        // A payload that already holds both players creates the match full, so it never shows as
        // joinable.
        if (!string.IsNullOrEmpty(matchDetails.player1) && matchDetails.player2 != GameConstants.Web3.NullAddress)
        {
            newMatch.inMatch = true;
            newMatch.matchFull = true;
            newMatch.wallets.Add(new WalletEntry(matchDetails.player2, matchDetails.player2Domain));
        }

        matches.Add(newMatch);

        // New-game push alerts go out only in the Latest and Production environments.
        if (EnvironmentManager.Current.name == "Latest" || EnvironmentManager.Current.name == "Production")
            OperatorService.SendPushNotificationGameAlertRequest("New game " + newMatch.matchID + " created on " + newMatch.bet + " Amber!");

        var matchManagerGo = Instantiate(matchManagerPrefab);
        var matchManager = matchManagerGo.GetComponent<MatchManager>();
        if (matchManager == null)
        {
            Debug.LogError("MatchManager prefab missing MatchManager component.");
            Destroy(matchManagerGo);
            return;
        }

        // The manager is spawned before the bet is parsed. If parsing fails, the spawned object is
        // destroyed over the network and the record is removed, so nothing half-built is left.
        NetworkServer.Spawn(matchManagerGo);

        if (!int.TryParse(betStr, out int betInt))
        {
            matches.Remove(newMatch);
            NetworkServer.Destroy(matchManagerGo);
            return;
        }

        matchManager.Initialize(matchID, betInt, MatchType.Crypto);
        // Once the ID is in _currentMatches, later polls of the same game take the existing-match
        // branch above.
        _currentMatches.Add(matchID, matchManager);

        // The creator is registered only if no other unfinished match lists their wallet.
        if (!PlayerAlreadyInMatch(matchDetails.player1, matchID))
        {
            RegisterPlayerInMatch(matchManager, matchDetails.player1, matchDetails.player1Domain, newMatch);
        }
        // When the payload has both players, the second is registered at once and the match
        // starts. That also cancels any join requests.
        if (matchDetails.player2 != GameConstants.Web3.NullAddress)
        {
            RegisterAndStartMatch(matchManager, matchDetails.player2, matchDetails.player2Domain, newMatch, matchDetails.player1);
        }

        UpdatePlayersUI();
    }

    [Server]
    private void RegisterPlayerInMatch(MatchManager matchManager, string walletName, string domainName, Match newMatch)
    {
        if (matchManager.IsPlayerRegistered(walletName))
        {
            return;
        }

        if (matchManager.GetPlayers().Count > 2)
        {
            return;
        }

        // An online player gets the match assigned, and the manager receives their connection and
        // push token. An offline wallet is registered with no connection or token and as a
        // non-guest; ReconnectToMatch can attach a connection later.
        Player player = FindPlayerByWalletName(walletName);
        if (player)
        {
            player.NetworkcurrentMatch = newMatch;
            player.RpcSetMatch(newMatch);
            matchManager.RegisterPlayer(walletName, domainName, player.guestAccount, player.connectionToClient, player.firebaseToken);
        }
        else
        {
            matchManager.RegisterPlayer(walletName, domainName, false, null, null);
        }
    }

    /// <summary>
    /// Registers the second player and points both online players at the match. It then drops every
    /// pending join request, since the seat is taken, and finally starts the match.
    /// </summary>
    private void RegisterAndStartMatch(MatchManager currentManager, string player2Wallet, string player2Domain,Match existingMatch, string player1Wallet)
    {
        RegisterPlayerInMatch(currentManager, player2Wallet, player2Domain, existingMatch);

        Player p1 = FindPlayerByWalletName(player1Wallet);
        if (p1) {
            p1.NetworkcurrentMatch = existingMatch;
            p1.RpcSetMatch(existingMatch);
        }
        
        Player p2 = FindPlayerByWalletName(player2Wallet);
        if (p2) {
            p2.NetworkcurrentMatch = existingMatch;
            p2.RpcSetMatch(existingMatch);
        }

        // Iterates over a copy because CancelJoinRequest removes entries from joinRequests, and
        // enumerating the live list while it changes would throw.
        foreach (var req in new List<PlayerRequest>(existingMatch.joinRequests))
        {
            CancelJoinRequest(req);
        }
        currentManager.StartMatch();
    }

    [Server]
    private void RemoveInactiveMatches(List<string> activeMatchIDs)
    {
        var cryptoMatchesToRemove = matches
            .Where(match => match.matchType != MatchType.Free && match.matchType != MatchType.Agent && !activeMatchIDs.Contains(match.matchID))
            .Select(match => match.matchID)
            .ToList();

        foreach (var matchID in cryptoMatchesToRemove)
        {
            if (_currentMatches.TryGetValue(matchID, out var matchManager))
            {
                var match = matches.FirstOrDefault(m => m.matchID == matchID);
                if (match != null)
                {
                    // Pending requests are cancelled first, so each requester is told and the
                    // creator's panel below shows an emptied list.
                    foreach (var request in new List<PlayerRequest>(match.joinRequests))
                    {
                        CancelJoinRequest(request);
                    }

                    // The connection and token are read from the manager before it is destroyed,
                    // because the Match record keeps neither.
                    NetworkConnection conn = matchManager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
                    string token = matchManager.GetPlayerTokenByWallet(match.wallets[0].walletName);

                    // A finished match is removed without the cancellation push, because
                    // FinishGame has already sent the result.
                    if (!match.matchFinished && !string.IsNullOrEmpty(token))
                    {
                        OperatorService.SendPushNotificationRequest(token, $"Your match {match.matchID} was canceled");
                    }

                    if (conn != null && conn.identity != null)
                    {
                        Player p1Player = conn.identity.GetComponent<Player>();
                        p1Player?.RpcBeginGamePanel(match.joinRequests);
                    }

                    // Metrics are pushed before the players are detached and the manager is
                    // destroyed, while it still holds the player data.
                    matchManager.PushMetricsAfterMatch();

                    foreach (PlayerData player in matchManager.GetPlayers().Values)
                    {
                        NetworkConnection con = player.Conn;
                        if (con != null && con.identity != null)
                        {
                            Player p = con.identity.GetComponent<Player>();
                            p.NetworkcurrentMatch = null;
                            p.RpcSetMatch(null);
                            p.RpcUpdateStatistics();
                        }
                    }

                    NetworkServer.Destroy(matchManager.gameObject);
                    _currentMatches.Remove(matchID);
                    matches.RemoveAll(m => m.matchID == matchID);
                }
            }
        }
        UpdatePlayersUI();
    }

    // ------------------------------------
    //      FREE matches (win/lose)
    // ------------------------------------

    [Server]
    public void CreateFreeMatch(Player player)
    {
        if (string.IsNullOrEmpty(player.walletName)) {
            player.RpcNotificationRequest("player-notification-connect-wallet");
            return;
        }

        if (IsPlayerInMatch(player.walletName)) {
            player.RpcNotificationRequest("player-notification-already-joined");
            return;
        }

        // The seat is reserved and marked full under the lock. Registration and start run after
        // the lock is released, and no other joiner can pick this match in the meantime.
        if (TryJoinFreeMatchAtomic(player, out var takenMatch, out var manager)) {
            string creatorWallet = takenMatch.wallets[0].walletName;
            RegisterAndStartMatch(manager, player.walletName, player.domainWallet, takenMatch, creatorWallet);
            Debug.Log($"[MatchMaker] Игрок {player.walletName} присоединился к бесплатной игре");
            UpdatePlayersUI();
            return;
        }

        string matchID;
        Match newMatch;
        lock (_matchLock) {
            // Draws new IDs until one is not in use by a spawned manager.
            matchID = MatchIdGenerator.NewId();
            while (_currentMatches.ContainsKey(matchID)) {
                matchID = MatchIdGenerator.NewId();
            }
            // The record has inMatch set to true. PlayerSendJoinRequest rejects such matches, so a
            // free match can only be joined through TryJoinFreeMatchAtomic.
            newMatch = new Match {
                matchID = matchID,
                matchType = MatchType.Free,
                bet = "0",
                inMatch = true,
                matchFull = false,
                wallets = new List<WalletEntry> { new WalletEntry(player.walletName, player.domainWallet) }
            };
            // The record is listed before its manager exists. TryJoinFreeMatchAtomic skips it
            // until the manager is in _currentMatches below.
            matches.Add(newMatch);
        }

        var matchManagerGo = Instantiate(matchManagerPrefab);
        var matchManager = matchManagerGo.GetComponent<MatchManager>();
        if (!matchManager) {
            lock (_matchLock) { matches.RemoveAll(m => m.matchID == matchID); }
            Debug.LogError("[MatchMaker] MatchManager prefab missing MatchManager component.");
            Destroy(matchManagerGo);
            return;
        }

        NetworkServer.Spawn(matchManagerGo);
        matchManager.Initialize(newMatch.matchID, 0, MatchType.Free);

        // From here on, the match can be found and reserved by another player's CreateFreeMatch.
        lock (_matchLock) { _currentMatches.Add(matchID, matchManager); }
        RegisterPlayerInMatch(matchManager, player.walletName, player.domainWallet, newMatch);
        // Tells the creator's client it is now waiting for an opponent in its own free match.
        player.RpcFindOrCreateFreeMatch();

        Debug.Log($"[MatchMaker] Игрок {player.walletName} создал бесплатный матч {matchID}");
        UpdatePlayersUI();
    }

    /// <summary>
    /// Takes the first free match that is open, unfinished and not being cancelled. Only that one
    /// candidate is checked: if it has no manager or already lists the caller, the method returns
    /// false and the caller creates a new match. On success the match is marked full and the wallet
    /// added before the lock is released.
    /// </summary>
    private bool TryJoinFreeMatchAtomic(Player player, out Match takenMatch, out MatchManager manager)
    {
        takenMatch = null;
        manager = null;

        lock (_matchLock) {
            var match = matches.FirstOrDefault(m =>
                m.matchType == MatchType.Free &&
                !m.matchFull &&
                !m.matchFinished &&
                !_cancelingMatches.Contains(m.matchID));
            if (match == null) return false;

            if (!_currentMatches.TryGetValue(match.matchID, out var mgr))
                return false;

            if (match.wallets.Any(w => w.walletName == player.walletName)) // защита self-join
                return false;

            match.matchFull = true;
            match.inMatch = true;
            match.wallets.Add(new WalletEntry(player.walletName, player.domainWallet));

            takenMatch = match;
            manager = mgr;
            return true;
        }
    }



    [Server]
    public void CancelFreeMatch(Player player)
    {
        Match currentMatch = player.currentMatch;
        if (currentMatch == null) return;
        string matchID = currentMatch.matchID;
        MatchManager managerToDestroy = null;

        lock (_matchLock) {
            var match = matches.FirstOrDefault(m => m.matchID == matchID);
            if (match == null) return;

            if (match.matchFull || match.matchFinished || _cancelingMatches.Contains(matchID)) {
                player.RpcNotificationRequest("player-notification-already-in-game");
                return;
            }

            // The canceling flag is held from removal until the manager is destroyed below, so a
            // concurrent joiner ignores this ID for that whole span.
            _cancelingMatches.Add(matchID);
            matches.RemoveAll(m => m.matchID == matchID);
            // The record and manager are removed under the lock, but the network destroy runs
            // outside it.
            _currentMatches.Remove(matchID, out managerToDestroy);
        }

        player.NetworkcurrentMatch = null;
        player.RpcSetMatch(null);

        if (managerToDestroy != null)
            NetworkServer.Destroy(managerToDestroy.gameObject);

        lock (_matchLock) { _cancelingMatches.Remove(matchID); } // <-- сняли флаг

        Debug.Log($"[MatchMaker] Игрок {player.walletName} отменил бесплатный матч {matchID}");
        UpdatePlayersUI();
    }

    [Server]
    public void CancelFreeMatchOnServer(string matchID)
    {
        MatchManager managerToDestroy = null;
        Match match = null;

        lock (_matchLock) {
            _cancelingMatches.Add(matchID);
            if (_currentMatches.TryGetValue(matchID, out managerToDestroy)) {
                match = matches.FirstOrDefault(m => m.matchID == matchID);
                if (match == null || match.matchFull) {
                    Debug.LogWarning($"[MatchMaker] Cannot cancel match {matchID} — match is null or already full.");
                    _cancelingMatches.Remove(matchID);
                    return;
                }

                _currentMatches.Remove(matchID);
                matches.RemoveAll(m => m.matchID == matchID);
            }
            else
            {
                _cancelingMatches.Remove(matchID);
                return;
            }
        }

        if (managerToDestroy != null)
            NetworkServer.Destroy(managerToDestroy.gameObject);

        // The match is not null here, because every path that leaves it null returns inside the
        // lock.
        if (match.wallets.Count > 0 && match.wallets[0].walletName != null)
            Debug.Log($"[MatchMaker] Сервер отменил бесплатную игру {matchID} для {match.wallets[0].walletName}");

        lock (_matchLock) { _cancelingMatches.Remove(matchID); } // <-- сняли флаг
        UpdatePlayersUI();
    }


    [Server]
    private void FinishedFreeMatch(string matchID)
    {
        if (_currentMatches.TryGetValue(matchID, out var managerToDestroy))
        {
            var finishedMatch = matches.FirstOrDefault(m => m.matchID == matchID);
            if (finishedMatch == null)
            {
                return;
            }

            managerToDestroy.PushMetricsAfterMatch();

            foreach (var p in managerToDestroy.GetPlayers().Values)
            {
                var conn = p.Conn;
                if (conn != null && conn.identity != null)
                {
                    var player = conn.identity.GetComponent<Player>();
                    player.NetworkcurrentMatch = null;
                    player.RpcSetMatch(null);
                }
            }

            NetworkServer.Destroy(managerToDestroy.gameObject);
            _currentMatches.Remove(matchID);
            matches.RemoveAll(m => m.matchID == matchID);
        }
    }

    // ------------------------------------
    //                Agent
    // ------------------------------------
    [Server]
    public async Task StartMatchForAgent(string playerWallet, string playerDomain)
    {
        // предотвращение параллельного создания матчей для одного и того же игрока в рамках одного вызова
        if (string.IsNullOrEmpty(playerWallet) || !creatingMatchForPlayer.TryAdd(playerWallet, true))
        {
            return;
        }

        try
        {
            // A fast check before taking the lock; TryCreateAgentMatchAtomic repeats it under the
            // lock.
            if (IsPlayerInMatch(playerWallet))
            {
                creatingMatchForPlayer.TryRemove(playerWallet, out _);
                return;
            }


            if (!TryCreateAgentMatchAtomic(playerWallet, playerDomain, out var newMatch, out var matchManager))
            {
                creatingMatchForPlayer.TryRemove(playerWallet, out _);
                return;
            }

            RegisterPlayerInMatch(matchManager, playerWallet, playerDomain, newMatch);
            // The agent registers under "Agent", the same name as the second wallet entry in the
            // record.
            RegisterAgentInMatch(matchManager, "Agent");

            matchManager.StartMatch();
            // The returned task completes one second after the match starts. Callers that await it
            // wait that long.
            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Произошла ошибка при создании матча: {ex.Message}");
            // удаляем флаг по кошельку:
            creatingMatchForPlayer.TryRemove(playerWallet, out _);
        }
    }

    private bool TryCreateAgentMatchAtomic(string playerWallet, string playerDomain, out Match match, out MatchManager manager)
    {
        match = null;
        manager = null;

        lock (_matchLock)
        {
            // повторная проверка
            if (IsPlayerInMatch(playerWallet)) return false;

            // Генерируем уникальный М- id (в локе)
            string matchID = MatchIdGenerator.NewId();
            while (_currentMatches.ContainsKey(matchID)) matchID = MatchIdGenerator.NewId();

            // Created full, with both wallets, so it never accepts join requests. UpdatePlayersUI
            // also leaves Agent matches out of the list.
            match = new Match
            {
                matchID = matchID,
                matchType = MatchType.Agent,
                bet = "0",
                inMatch = true,
                matchFull = true,
                wallets = new List<WalletEntry>
                {
                    new WalletEntry(playerWallet, playerDomain),
                    new WalletEntry("Agent", "Agent")
                }
            };
            matches.Add(match);

            var go = Instantiate(matchManagerPrefab);
            manager = go.GetComponent<MatchManager>();
            if (manager == null)
            {
                Debug.LogError("MatchManager prefab missing MatchManager component.");
                Destroy(go);
                matches.Remove(match);
                match = null;
                return false;
            }

            NetworkServer.Spawn(go);
            manager.Initialize(match.matchID, 0, MatchType.Agent);

            _currentMatches.Add(match.matchID, manager);

            return true;
        }
    }


    [Server]
    private void RegisterAgentInMatch(MatchManager matchManager, string agentWallet)
    {
        CardGameAgent agentScript = null;

        GameObject agentInstance = Instantiate(cardGameAgentPrefabNew);
        agentScript = agentInstance.GetComponent<CardGameAgent>();

        matchManager.RegisterAgent(agentScript, agentWallet);
    }
    [Server]
    private void CancelAgentMatch(string matchID)
    {
        if (_currentMatches.TryGetValue(matchID, out var managerToDestroy))
        {
            var finishedMatch = matches.FirstOrDefault(m => m.matchID == matchID);

            if (finishedMatch == null)
            {
                return;
            }
            managerToDestroy.PushMetricsAfterMatch();
            foreach (var p in managerToDestroy.GetPlayers().Values)
            {
                if (p.Conn != null && p.Conn.identity != null)
                {
                    var player = p.Conn.identity.GetComponent<Player>();
                    player.NetworkcurrentMatch = null;
                    player.RpcSetMatch(null);
                }
                else if (p.Agent != null)
                {
                    p.Agent.EndEpisode();
                    Destroy(p.Agent.gameObject);
                }
                creatingMatchForPlayer.TryRemove(p.WalletName, out _);
            }

            NetworkServer.Destroy(managerToDestroy.gameObject);
            _currentMatches.Remove(matchID);
            matches.RemoveAll(m => m.matchID == matchID);
            Debug.Log($"Матч с ботом {matchID} был завершен!");
        }
    }
    // ------------------------------------
    //                 UI
    // ------------------------------------
    [Server]
    public void RegisterSpectatorForMatch(string matchId, Player player, NetworkConnection conn)
    {
        if (string.IsNullOrEmpty(player.walletName))
        {
            player.RpcNotificationRequest("player-notification-connect-wallet");
            return;
        }

        if (_currentMatches.TryGetValue(matchId, out var matchManager))
        {
            var existingMatch = GetMatchById(matchId);
            if (existingMatch == null)
            {
                return;
            }
            player.NetworkspectatorMatchId = matchId;
            matchManager.RegisterSpectator(conn);
        }
    }

    [Server]
    public void PlayerSendJoinRequest(string matchID, Player player, NetworkConnection conn)
    {
        if (string.IsNullOrEmpty(player.walletName))
        {
            player.RpcNotificationRequest("player-notification-connect-wallet");
            return;
        }

        if (IsPlayerInMatch(player.walletName))
        {
            player.RpcNotificationRequest("player-notification-already-in-game");
            return;
        }

        var match = matches.FirstOrDefault(m => m.matchID == matchID);
        if (match == null || match.inMatch || match.matchFull)
        {
            return;
        }

        if (_currentMatches.TryGetValue(matchID, out MatchManager matchManager))
        {
            // A second request from the same wallet for the same match is ignored, comparing
            // case-insensitively.
            if (match.joinRequests.Any(req => req.playerWallet.Equals(player.walletName, StringComparison.OrdinalIgnoreCase) &&
                                              req.matchId.Equals(matchID, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // If the creator is already in another unfinished match, the request is refused.
            if (PlayerAlreadyInMatch(match.wallets[0].walletName, matchID))
            {
                player.RpcNotificationRequest("player-notification-already-in-game");
                return;
            }

            var newRequest = new PlayerRequest
            {
                playerWallet = player.walletName,
                domainName = player.domainWallet,
                connectionId = conn.connectionId,
                matchId = match.matchID
            };
            match.joinRequests.Add(newRequest);

            NetworkConnection p1Conn = matchManager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
            string p1Token = matchManager.GetPlayerTokenByWallet(match.wallets[0].walletName);
            string requestKey = GenerateRequestKey(matchID, player.walletName);
            // The timer is stored under "matchID_wallet" and replaces any earlier entry with the
            // same key.
            var timerCoroutine = StartCoroutine(RemovePlayerRequestAfterTimeout(newRequest, match));


            _activeRequestTimers[requestKey] = timerCoroutine;

            // The creator is reached by push when they have a token, and by a panel refresh when
            // online. When neither is possible, the request is withdrawn. Its timer then does
            // nothing when it fires.
            if (!string.IsNullOrEmpty(p1Token))
            {
                OperatorService.SendPushNotificationRequest(p1Token, $"You have a new join Request to your match: {match.matchID}");
            }

            if (p1Conn != null && p1Conn.identity != null)
            {
                Player p1Player = p1Conn.identity.GetComponent<Player>();
                if (p1Player != null)
                {
                    p1Player.RpcBeginGamePanel(match.joinRequests);
                    player.RpcBeginWaitingGamePanel();
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(p1Token))
                {
                    player.RpcBeginWaitingGamePanel();
                }
                else
                {
                    match.joinRequests.Remove(newRequest);
                    player.RpcNotificationRequest("player-notification-user-offline");
                }
            }
        }
    }


    [Server]
    private IEnumerator RemovePlayerRequestAfterTimeout(PlayerRequest request, Match match, float timeout = 60f)
    {
        yield return new WaitForSeconds(timeout);

        if (match.joinRequests.Contains(request))
        {
            match.joinRequests.Remove(request);

            // Уведомляем игрока, что время вышло
            if (NetworkServer.connections.TryGetValue(request.connectionId, out var conn))
            {
                var player = conn.identity?.GetComponent<Player>();
                player?.RpcTimeoutCancelJoinRequest();
            }

            // Обновляем панель у создателя
            if (_currentMatches.TryGetValue(request.matchId, out var manager))
            {
                var connectionToP1 = manager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
                if (connectionToP1 != null && connectionToP1.identity != null)
                {
                    var p1Player = connectionToP1.identity.GetComponent<Player>();
                    p1Player?.RpcBeginGamePanel(match.joinRequests);
                }
            }

            string requestKey = GenerateRequestKey(request.matchId, request.playerWallet);
            _activeRequestTimers.Remove(requestKey);
        }
    }

    [Server]
    public void CancelPlayerRequest(Player player)
    {
        foreach (var match in matches)
        {
            player.RpcCancelPlayerRequest();
            var request = match.joinRequests.FirstOrDefault(req => req.playerWallet.Equals(player.walletName, StringComparison.OrdinalIgnoreCase));
            if (request != null)
            {
                string requestKey = GenerateRequestKey(match.matchID, player.walletName);
                if (_activeRequestTimers.TryGetValue(requestKey, out var timerCoroutine))
                {
                    StopCoroutine(timerCoroutine);
                    _activeRequestTimers.Remove(requestKey);
                }

                match.joinRequests.Remove(request);

                if (_currentMatches.TryGetValue(match.matchID, out var matchManager))
                {
                    var connectionToP1 = matchManager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
                    if (connectionToP1 != null && connectionToP1.identity != null)
                    {
                        Player p1Player = connectionToP1.identity.GetComponent<Player>();
                        p1Player?.RpcBeginGamePanel(match.joinRequests);
                        p1Player?.RpcNotificationRequest("player-notification-cant-join");
                    }
                }
                return;
            }

        }
    }
    [Server]
    public void CancelConfirmedRequest(Player player)
    {
        foreach (var match in matches)
        {
            var request = match.joinRequests.FirstOrDefault(req => req.playerWallet.Equals(player.walletName, StringComparison.OrdinalIgnoreCase));
            if (request != null)
            {
                string requestKey = GenerateRequestKey(match.matchID, player.walletName);
                if (_activeRequestTimers.TryGetValue(requestKey, out var timerCoroutine))
                {
                    StopCoroutine(timerCoroutine);
                    _activeRequestTimers.Remove(requestKey);
                }

                match.joinRequests.Remove(request);

                if (_currentMatches.TryGetValue(match.matchID, out var matchManager))
                {
                    var connectionToP1 = matchManager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
                    if (connectionToP1 != null && connectionToP1.identity != null)
                    {
                        Player p1Player = connectionToP1.identity.GetComponent<Player>();
                        p1Player?.RpcBeginGamePanel(match.joinRequests);
                    }
                }
                return;
            }
        }
    }

    [Server]
    public void AcceptJoinRequest(PlayerRequest playerRequest)
    {
        // If the requester's connection is gone, the request is cancelled outright.
        if (!NetworkServer.connections.TryGetValue(playerRequest.connectionId, out var conn))
        {
            CancelJoinRequest(playerRequest);
            return;
        }

        var player = conn.identity?.GetComponent<Player>();
        // A requester without a wallet, or already in a match, makes the method return without
        // cancelling the request. The timeout still removes it later.
        if (player == null || string.IsNullOrEmpty(player.walletName) || IsPlayerInMatch(player.walletName))
        {
            return;
        }

        var match = matches.FirstOrDefault(m => m.matchID == playerRequest.matchId);
        if (match == null || match.inMatch || match.matchFull)
        {
            return;
        }

        string requestKey = GenerateRequestKey(match.matchID, playerRequest.playerWallet);
        if (_activeRequestTimers.TryGetValue(requestKey, out var timerCoroutine))
        {
            StopCoroutine(timerCoroutine);
            _activeRequestTimers.Remove(requestKey);
        }

        player.RpcJoinGame(match.matchID, match.bet);
    }



    [Server]
    public void CancelJoinRequest(PlayerRequest playerRequest)
    {
        var match = matches.FirstOrDefault(m => m.matchID == playerRequest.matchId);
        var request = match?.joinRequests.FirstOrDefault(req => req.playerWallet.Equals(playerRequest.playerWallet, StringComparison.OrdinalIgnoreCase) && req.matchId.Equals(playerRequest.matchId, StringComparison.OrdinalIgnoreCase));
        if (request != null)
        {
            match.joinRequests.Remove(request);
            string requestKey = GenerateRequestKey(match.matchID, playerRequest.playerWallet);
            if (_activeRequestTimers.TryGetValue(requestKey, out var timerCoroutine))
            {
                StopCoroutine(timerCoroutine);
                _activeRequestTimers.Remove(requestKey);
            }
            if (NetworkServer.connections.TryGetValue(playerRequest.connectionId, out var conn))
            {
                Player player = conn.identity?.GetComponent<Player>();
                player?.RpcCancelJoinRequest();
            }

            if (_currentMatches.TryGetValue(playerRequest.matchId, out var matchManager))
            {
                var connectionToP1 = matchManager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
                if (connectionToP1 != null && connectionToP1.identity != null)
                {
                    Player p1Player = connectionToP1.identity.GetComponent<Player>();
                    p1Player?.RpcBeginGamePanel(match.joinRequests);
                }
            }
        }
    }

    [Server]
    public async void FinishGame(string matchID, string winnerWallet, MatchType matchType, bool abuse, List<string> tableCards)
    {
        if (_currentMatches.TryGetValue(matchID, out var matchManager))
        {
            var match = matches.FirstOrDefault(m => m.matchID == matchID);
            if (match != null)
            {
                match.matchFinished = true;
                match.winnerWallet = winnerWallet;

                foreach (var player in matchManager.GetPlayers().Values)
                {
                    string playerFToken = player.FirebaseToken;

                    if (winnerWallet == GameConstants.Web3.NullAddress)
                    {
                        if (!string.IsNullOrEmpty(playerFToken))
                        {
                            OperatorService.SendPushNotificationRequest(playerFToken, $"Your match {match.matchID} was canceled");
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(playerFToken))
                        {
                            OperatorService.SendPushNotificationRequest(playerFToken, winnerWallet.Equals(player.WalletName, StringComparison.OrdinalIgnoreCase)
                                ? $"Match {match.matchID} was finished. You won the match"
                                : $"Match {match.matchID} finished. You lost the match");
                        }
                    }

                    var conn = player.Conn;
                    if (conn != null && conn.identity != null)
                    {
                        var p = conn.identity.GetComponent<Player>();
                        p.RpcSetMatch(match);
                    }
                }
            }
            // Free and agent matches are removed at once. Crypto matches stay listed as finished
            // until settlement and the next poll remove them.
            if (matchType == MatchType.Free)
                FinishedFreeMatch(matchID);
            if (matchType == MatchType.Agent)
                CancelAgentMatch(matchID);
            // Add returns false for an ID that is already queued, which short-circuits the check.
            // A running loop also picks up the new ID on its next pass, so a second loop is never
            // started.
            if (matchType == MatchType.Crypto && _pendingClosures.Add(matchID) && !endGameLoopRunning)
                _ = EndGameLoop();
            UpdatePlayersUI();
        }
    }

    // ------------------------------------
    // Блок с реконектом игроков и завершением игры
    // ------------------------------------

    [Server]
    public void ReconnectToMatch(string walletName, Player player, NetworkConnection conn)
    {
        foreach (var match in matches)
        {
            if (match.wallets.Any(w => w.walletName == walletName))
            {
                player.NetworkcurrentMatch = match;
                player.RpcSetMatch(match);
                if (_currentMatches.TryGetValue(match.matchID, out var matchManager))
                {
                    matchManager.UpdatePlayerConnection(walletName, conn, player);
                }

                if (match.joinRequests.Count > 0 && match.wallets[0].walletName.Equals(player.walletName, StringComparison.OrdinalIgnoreCase))
                {
                    player.RpcBeginGamePanel(match.joinRequests);
                }
                StartCoroutine(DelayForUpdateTable());
                return;
            }
        }
    }

    [Server]
    public void ReconnectToLobby(Player player, NetworkConnection conn)
    {
        UpdatePlayersUI();

        if (matches.Any(m => m.matchType == MatchType.Free && !m.matchFull && m.wallets.Any(w => w.walletName == player.walletName)))
        {
            player.RpcFindOrCreateFreeMatch();
            return;
        }
        foreach (var match in matches)
        {
            var request = match.joinRequests.FirstOrDefault(req => req.playerWallet.Equals(player.walletName, StringComparison.OrdinalIgnoreCase) && req.matchId.Equals(match.matchID, StringComparison.OrdinalIgnoreCase));
            // The stored connectionId is overwritten, so timeouts and cancellations reach the new
            // connection instead of the dead one.
            if (request != null)
            {
                // Обновляем connectionId
                request.connectionId = conn.connectionId;

                if (_currentMatches.TryGetValue(match.matchID, out var matchManager))
                {
                    var connectionToP1 = matchManager.GetPlayerConnectionByWallet(match.wallets[0].walletName);
                    if (connectionToP1 != null && connectionToP1.identity != null)
                    {
                        Player p1Player = connectionToP1.identity.GetComponent<Player>();
                        p1Player?.RpcBeginGamePanel(match.joinRequests);
                    }
                    player.RpcBeginWaitingGamePanel();
                }
                return;
            }
        }
    }

    [Server]
    public void DisconnectFromMatch(string walletName, Player player)
    {

        player.NetworkwalletName = string.Empty;
        player.NetworkdomainWallet = string.Empty;
        player.RpcClearStatistics();
        foreach (var match in matches)
        {
            if (match.wallets.Any(w => w.walletName == walletName)) {
                if (_currentMatches.TryGetValue(match.matchID, out var matchManager))
                {
                    matchManager.UpdatePlayerDisconnect(walletName);

                }
                player.NetworkcurrentMatch = null;
                player.RpcSetMatch(null);
                UpdatePlayersUI();
                return;
            }
        }
    }

    [Server]
    private void UpdatePlayersUI()
    {
        var matchesCopy = matches
            .Where(m => m.matchType != MatchType.Agent)
            .OrderByDescending(m => m.matchType == MatchType.Free && !m.matchFull)
            .ToList();

        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn != null && conn.identity != null)
            {
                Player targetPlayer = conn.identity.GetComponent<Player>();
                if (targetPlayer != null)
                {
                    targetPlayer.RpcUpdateMatchList(matchesCopy);
                }
            }
        }

    }

    [Server]
    public void UpdateLocalTableUI(Player player)
    {
        if (player == null) return;

        var matchesCopy = matches
            .Where(m => m.matchType != MatchType.Agent)
            .OrderByDescending(m => m.matchType == MatchType.Free && !m.matchFull)
            .ToList();

        player.RpcUpdateMatchList(matchesCopy);
    }
    /// <summary>
    /// Compares wallets exactly and case-sensitively, and counts finished matches that are still
    /// listed. A crypto match awaiting settlement therefore still blocks its players.
    /// </summary>
    public bool IsPlayerInMatch(string walletName)
    {
        return matches.Any(m => m.wallets.Any(w => w.walletName == walletName));
    }

    /// <summary>
    /// Formats local time as day, month, year, hour, minute and second with no separators, giving a
    /// 14-digit string.
    /// </summary>
    private static string GenerateNumberFromDateTime()
    {
        return DateTime.Now.ToString("ddMMyyyyHHmmss");
    }

    /// <summary>
    /// Joins the two parts with an underscore. Match "42" and wallet "w1" give "42_w1".
    /// </summary>
    private static string GenerateRequestKey(string matchID, string playerWallet)
    {
        return matchID + "_" + playerWallet;
    }
    
    /// <summary>
    /// Gives the reconnect or agent setup 0.2 seconds before the list is resent.
    /// </summary>
    private IEnumerator DelayForUpdateTable()
    {
        yield return new WaitForSeconds(0.2f);
        UpdatePlayersUI();
    }

    /// <summary>
    /// Looks up only spawned managers, so it returns false for records that have no manager yet.
    /// </summary>
    [Server]
    public bool TryGetMatchManager(string matchId, out MatchManager matchManager)
    {
        return _currentMatches.TryGetValue(matchId, out matchManager);
    }

    /// <summary>
    /// Ignores finished matches and the given match. For example, a wallet listed only in finished
    /// match 3 and in match 7 returns false when asked about match 7.
    /// </summary>
    private bool PlayerAlreadyInMatch(string playerWallet, string currentMatchId)
    {
        return matches.Any(m => m.wallets.Any(w => w.walletName == playerWallet)
                            && !m.matchFinished
                            && m.matchID != currentMatchId);
    }
    [Server]
    private Player FindPlayerByWalletName(string walletName)
    {
        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn.identity != null)
            {
                Player p = conn.identity.GetComponent<Player>();

                if (p != null && p.walletName.Equals(walletName, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
        }
        return null;
    }


    /// <summary>
    /// Returns the first record with this ID, or null.
    /// </summary>
    private Match GetMatchById(string matchId)
    {
        return matches.FirstOrDefault(m => m.matchID == matchId);
    }


    /******
     
            Not used in current implementation of games, but EndGameLoop (settles finished bet matches)
     
             ******/



    private async Task EndGameLoop()
    {
        // Each pass works on a snapshot of the queue, so IDs added during the awaits are handled
        // on the next pass. A missing record is dropped. A failed or thrown request keeps the ID
        // for a retry. Every attempt is followed by a five-second pause. IDs must be numeric, or
        // int.Parse throws into the catch.
        endGameLoopRunning = true;

        while (_pendingClosures.Count > 0)
        {
            var toClose = new List<string>(_pendingClosures);

            foreach (var id in toClose)
            {
                var match = matches.Find(m => m.matchID == id);
                if (match == null)
                {
                    _pendingClosures.Remove(id);
                    continue;
                }

                try
                {
                    bool ok = await OperatorService.SendEndGameRequest(int.Parse(id), match.winnerWallet);
                    if (ok) _pendingClosures.Remove(id);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[EndGame] error for game {id}: {ex.Message}");
                }
                await Task.Delay(5000);
            }
        }
        endGameLoopRunning = false;
    }

    
    /// <summary>
    /// Waits five seconds before starting the agent-versus-agent match.
    /// </summary>
    private IEnumerator EnsureCastles()
    {
        yield return new WaitForSeconds(5f); // задержка на регистрацию объектов

        StartAgentMatch();
    }

    /// <summary>
    /// Builds a fixed game with ID 1000, stake "10" and two agent-named players, and hands it to
    /// ProcessGameAgent.
    /// </summary>
    private void StartAgentMatch()
    {
        MatchData matchDetails = new MatchData
        {
            id = 1000,
            state = BigInteger.Zero,
            stakes = "10",
            player1 = "Agent1",
            player2 = "Agent2",
            winner = ""
        };
        ProcessGameAgent(matchDetails);
    }

    [Server]
    private void ProcessGameAgent(MatchData matchDetails)
    {
        string matchID = matchDetails.id.ToString();

        if (_currentMatches.ContainsKey(matchID))
        {
            return;
        }

        var matchManagerGo = Instantiate(matchManagerPrefab);
        var matchManager = matchManagerGo.GetComponent<MatchManager>();
        NetworkServer.Spawn(matchManagerGo);

        matchManager.Initialize(matchID, 0, MatchType.Crypto);
        _currentMatches.Add(matchID, matchManager);

        // Empty player names fall back to agent names, so an empty side still gets an agent.
        string p1 = string.IsNullOrEmpty(matchDetails.player1) ? "Agent1" : matchDetails.player1;
        string p2 = string.IsNullOrEmpty(matchDetails.player2) ? "Agent2" : matchDetails.player2;

        bool firstIsAgent = IsAgentName(p1);
        bool secondIsAgent = IsAgentName(p2);

        if (firstIsAgent)
        {
            CardGameAgent agentNew = SpawnAgentNew();
            agentNew.SetTeam(0);
            agentNew.SetTrainingMode(false);
            matchManager.RegisterAgent(agentNew, "New");
        }

        if (secondIsAgent)
        {
            CardGameAgent agentOld = SpawnAgentOld();
            agentOld.SetTeam(1);
            agentOld.SetTrainingMode(false);
            matchManager.RegisterAgent(agentOld, "Old");
        }
        
        matchManager.StartMatch();


        Match dto = new Match(matchID, "10", "0x1111111111111111111111111111111111111111", MatchType.Crypto, matchDetails.player1Domain);
        dto.wallets.Add(new WalletEntry("0x2222222222222222222222222222222222222222", matchDetails.player2Domain));
        dto.inMatch = true;
        dto.matchFull = true;
        matches.Add(dto);

        StartCoroutine(DelayForUpdateTable());
    }

    /// <summary>
    /// Returns true for an empty name or one that starts with "Agent". For example, "Agent2" is
    /// true and "0xabc" is false.
    /// </summary>
    private bool IsAgentName(string s)
    {
        return string.IsNullOrEmpty(s) || s.StartsWith("Agent");
    }


    /// <summary>
    /// Unlike RegisterAgentInMatch, this spawns the agent on the network before returning it.
    /// </summary>
    [Server]
    private CardGameAgent SpawnAgentNew()
    {
        var go = Instantiate(cardGameAgentPrefabNew);
        var script = go.GetComponent<CardGameAgent>();

        NetworkServer.Spawn(go);

        return script;
    }

    [Server]
    private CardGameAgent SpawnAgentOld()
    {
        var go = Instantiate(cardGameAgentPrefabOld);
        var script = go.GetComponent<CardGameAgent>();

        NetworkServer.Spawn(go);

        return script;
    }
    /// <summary>
    /// Feeds a fixed two-player game through ProcessGameDetails. The result is a full crypto match
    /// with ID "10" that starts at once.
    /// </summary>
    private void LocalGame()
    {
        MatchData matchDetails = new MatchData
        {
            id = 10,
            state = BigInteger.Zero,
            stakes = "10",
            player1 = "0x1111111111111111111111111111111111111111",
            player2 = "0x2222222222222222222222222222222222222222",
            winner = ""
        };
        ProcessGameDetails(matchDetails);
    }

}
