/*
 * Runs one server-side card match between the participants in _players, which may be connected
 * players or agents, and mirrors its state to their Player objects and to any spectators.
 * Registration fills _players. StartMatch deals five cards each and starts the TrackStoneGame
 * coroutine, and then either a decisive pair of choices in DetermineWinner or the expiry of the
 * stone timer gives one player the first turn and starts TrackTurns. Each turn adds mana income,
 * refills the previous player's hand to five and may start an idle-loss watch, while played cards
 * spend mana, go to the table and discard pile and run their abilities. After a 0.3 second delay
 * CheckEndGame checks health, records stats, reports the result to MatchMaker, stops both
 * coroutines and clears the gameInProgress and stoneInProgress flags, which gate most entry
 * points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Thirdweb.Examples.Scripts.Network;
using Thirdweb.Examples.Scripts.Utils;
using UnityEngine;
using Model;

public class MatchManager : NetworkBehaviour
{
    /// <summary>
    /// Seconds left in the current choice round. TrackStoneGame sets it to 60 for the first round
    /// and 30 for every later one, and StartSyncAllData sends it to a reconnecting player so the
    /// stone panel resumes at the same count.
    /// </summary>
    [SerializeField] private int serverStoneTime;
    /// <summary>
    /// Total seconds the whole choice phase may last. TrackStoneGame never resets it and only
    /// StartNewAgentsMatch sets it back to 180, so with no choices the rounds of 60, 30, 30, 30 and
    /// 30 seconds use it up on the last tick of the fifth round.
    /// </summary>
    [SerializeField] private float serverStoneTotalTime = 180f;
    /// <summary>
    /// Wallet that received the first turn. UpdateTurns increments serverTurn only when this wallet
    /// gets the turn again, so one serverTurn covers one turn of each player.
    /// </summary>
    [SerializeField] private string firstTurnWallet;
    /// <summary>
    /// StartMatch sets stoneInProgress for the choice phase, and gameInProgress covers the card
    /// phase that follows. CheckEndGame clears both, and many methods do nothing while both are
    /// false.
    /// </summary>
    [SerializeField] public bool gameInProgress;
    [SerializeField] public bool stoneInProgress;
    /// <summary>
    /// Set when any player submits a choice. While it is false, TrackStoneGame restarts the round
    /// when time runs out and ends the phase as a draw once the total budget is spent. Only a tie
    /// in DetermineWinner clears it.
    /// </summary>
    [SerializeField] private bool anyPlayerMadeChoice;
    /// <summary>
    /// Round counter. It is compared with PlayerData.LastPlayedTurn for idle detection and with
    /// _turnLastPlayedCard to decide when the table is cleared.
    /// </summary>
    [SerializeField] private int serverTurn;
    [SerializeField] private int serverTime;
    /// <summary>
    /// Wallet of the player whose turn it is. ManualSkipTurn, AgentSkipTurn and AgentDiscardCard
    /// ignore callers whose wallet differs.
    /// </summary>
    [SerializeField] private string serverWallet;
    /// <summary>
    /// Cards played during the current turn by the current player. The list is cleared when the
    /// first card of a new turn or from a new player arrives.
    /// </summary>
    [SerializeField] private List<string> tableCards = new();
    /// <summary>
    /// Played and discarded card ids. DealCardsToPlayer moves them back into matchDeck, one copy
    /// per id, when the deck runs out.
    /// </summary>
    [SerializeField] private List<string> discardDeck = new();
    /// <summary>
    /// Draw pile, with the top card at index 0.
    /// </summary>
    [SerializeField] private List<string> matchDeck = new();
    [SerializeField] private DeckServerAsset serverDeck;

    /// <summary>
    /// Keyed by wallet name, or by agent name for agents. Enumeration order decides which entry
    /// GetPlayers treats as the first player for spectators, and Add throws on a duplicate key.
    /// </summary>
    private readonly Dictionary<string, PlayerData> _players = new();
    /// <summary>
    /// Spectator connections, each stored once. GetAllSpectators resolves them to Player components
    /// on every call.
    /// </summary>
    private readonly List<NetworkConnection> _spectators = new();
    private string _matchID;
    private int _matchBet;
    private MatchType _matchType;
    private Coroutine _trackTurnsCoroutine;
    private Coroutine _trackStoneCoroutine;
    /// <summary>
    /// Together with _turnLastPlayedCard, this holds the wallet and round of the last card play. A
    /// play whose pair differs from serverWallet and serverTurn clears the table first.
    /// </summary>
    private string _turnLastPlayer;
    /// <summary>
    /// False until the first second of the choice phase passes, so only the first round lasts 60
    /// seconds.
    /// </summary>
    private bool stoneTimeTracker;
    /// <summary>
    /// Time.time of the last switch made by ManualSkipTurn or SkipTurn. With TurnSwitchDelay it
    /// drops any second switch requested within one second.
    /// </summary>
    private float _lastTurnSwitchTime;
    private const float TurnSwitchDelay = 1f;

    /// <summary>
    /// Card id of the most recent play. It is set only after all of that card's abilities have run,
    /// so during ability processing it still names the card played before.
    /// </summary>
    private string _lastPlayedCard;
    private int _turnLastPlayedCard;

    [SerializeField] private AbilityManager abilityManager;
    #region Server

    private void Awake()
    {
        // Keeps the manager and its coroutines alive across scene loads.
        DontDestroyOnLoad(gameObject);
        if (!serverDeck) return;
        // The deck holds one entry per card in serverDeck, taken by id, and is then shuffled.
        // Without a serverDeck the deck stays empty and StartMatch deals nothing.
        matchDeck = serverDeck.cards.Select(card => card.card.id).ToList();
        Shuffle(matchDeck);
    }

    public void Initialize(string matchID, int bet, MatchType matchType)
    {
        // These values are read later when players and spectators are bound to the match and when
        // results and bets are reported.
        _matchID = matchID;
        _matchBet = bet;
        _matchType = matchType;
    }

    /// <summary>
    /// Adds a human player with a new MatchStat. Because the method is async void, the caller
    /// cannot await the achievement fetch or observe its exceptions, and a second registration with
    /// the same wallet throws at Add.
    /// </summary>
    [Server]
    public async void RegisterPlayer(string walletName, string domainName, bool guestMode, NetworkConnection conn, string fcmToken = null)
    {
        PlayerData playerData = new PlayerData(conn, walletName, domainName, guestMode, fcmToken);
        _players.Add(walletName, playerData);
        
        playerData.Stat = new MatchStat();
        
        // RPC Timers Fix
        var player = GetPlayerFromConn(conn); // Ваш метод получения Player контроллера
        // Synced stats are preset only if the connection already has a Player object.
        if (player)
            SetupSyncPlayerStats(player);

        playerData.PlayerAchievements = await OperatorService.GetPlayerAchievementsAsync(walletName);
    }

    /// <summary>
    /// Reattaches a connection after a reconnect. An entry found by userID gets the new connection
    /// and, if one is given, the new token; otherwise a new entry is added under the player's
    /// wallet name. The player then goes to the lobby if no phase has started, or straight to the
    /// game scene.
    /// </summary>
    [Server]
    public void UpdatePlayerConnection(string userID, NetworkConnection conn, Player player)
    {
        // A player without a wallet name is rejected before any state changes.
        if (string.IsNullOrEmpty(player.walletName))
        {
            Debug.LogWarning("Player wallet is null or empty during reconnection.");
            return;
        }
        
        if (_players.TryGetValue(userID, out var playerData))
        {
            playerData.Conn = conn;
            if (!string.IsNullOrEmpty(player.firebaseToken))
            {
                playerData.FirebaseToken = player.firebaseToken;
            }
        }
        else
        {
            PlayerData newPlayerData = new PlayerData(conn, player.walletName, player.domainWallet, player.guestAccount, player.firebaseToken);
            _players.Add(player.walletName, newPlayerData);
        }

        player.SetMatchID(_matchID, this);

        if (!gameInProgress && !stoneInProgress)
        {
            player.RpcOnStartLobby();
        }
        else
        {
            player.TargetLoadGameScene();
        }
    }

    /// <summary>
    /// Keeps the player's data and only drops the connection, so GetActivePlayer returns null for
    /// them until UpdatePlayerConnection sets a new one.
    /// </summary>
    [Server]
    public void UpdatePlayerDisconnect(string userID)
    {
        if (_players.TryGetValue(userID, out var playerData))
        {
            playerData.Conn = null;
        }
    }

    /// <summary>
    /// Adds a spectator once, and a repeat call with the same connection does nothing. Stats are
    /// preset before the client is asked to load the spectator scene for the match type.
    /// </summary>
    [Server]
    public void RegisterSpectator(NetworkConnection conn)
    {
        if (!_spectators.Contains(conn))
        {
            _spectators.Add(conn);
            var spectator = GetPlayerFromConn(conn);
            if (!spectator)
                return;
            spectator.SetSpectatorMatchID(_matchID, this);
            SyncSpectatorStats(spectator);
            spectator.TargetLoadingSpectatorScene(_matchType);
        }
    }

    /// <summary>
    /// Sends the current spectator count to every connected player and spectator.
    /// </summary>
    [Server]
    private void UpdateAllSpectatorsCount()
    {
        int currentSpectatorCount = _spectators.Count;

        foreach (var playerData in _players.Values)
        {
            var player = GetActivePlayer(playerData);
            if (player)
            {
                player.NetworkspectatorCount = currentSpectatorCount;
            }
        }

        foreach (var spectatorConn in _spectators)
        {
            var spectator = GetPlayerFromConn(spectatorConn);
            if (spectator)
            {
                spectator.NetworkspectatorCount = currentSpectatorCount;
            }
        }
    }

    /// <summary>
    /// Sets every player and opponent stat field of a newly registered player to -1.
    /// </summary>
    [Server]
    private void SetupSyncPlayerStats(Player player)
    {
        player.NetworkplayerHealth = -1;
        player.NetworkplayerShield = -1;
        player.NetworkplayerRedMana = -1;
        player.NetworkplayerGreenMana = -1;
        player.NetworkplayerBlueMana = -1;
        player.NetworkplayerRedIncome = -1;
        player.NetworkplayerGreenIncome = -1;
        player.NetworkplayerBlueIncome = -1;

        player.NetworkopponentHealth = -1;
        player.NetworkopponentShield = -1;
        player.NetworkopponentRedMana = -1;
        player.NetworkopponentGreenMana = -1;
        player.NetworkopponentBlueMana = -1;
        player.NetworkopponentRedIncome = -1;
        player.NetworkopponentGreenIncome = -1;
        player.NetworkopponentBlueIncome = -1;
    }

    /// <summary>
    /// Applies the same presets as SetupSyncPlayerStats plus the turn field, then asks the client
    /// to set up its spectator match hooks.
    /// </summary>
    [Server]
    private void SyncSpectatorStats(Player spectator)
    {
        spectator.NetworkplayerHealth = -1;
        spectator.NetworkplayerShield = -1;
        spectator.NetworkplayerRedMana = -1;
        spectator.NetworkplayerGreenMana = -1;
        spectator.NetworkplayerBlueMana = -1;
        spectator.NetworkplayerRedIncome = -1;
        spectator.NetworkplayerGreenIncome = -1;
        spectator.NetworkplayerBlueIncome = -1;
        spectator.NetworkplayerTurn = -1;

        spectator.NetworkopponentHealth = -1;
        spectator.NetworkopponentShield = -1;
        spectator.NetworkopponentRedMana = -1;
        spectator.NetworkopponentGreenMana = -1;
        spectator.NetworkopponentBlueMana = -1;
        spectator.NetworkopponentRedIncome = -1;
        spectator.NetworkopponentGreenIncome = -1;
        spectator.NetworkopponentBlueIncome = -1;

        spectator.RpcSetSyncHookSpectatorMatch();
    }

    /// <summary>
    /// Reports an offline castle. The lookup takes the first player whose wallet does not match
    /// walletName, compared case-insensitively, so the remaining player is notified. Every
    /// spectator receives the disconnected wallet.
    /// </summary>
    [Server]
    public void HandlePlayerDisconnected(string walletName)
    {
        var disconnectedPlayerData =
            _players.Values.FirstOrDefault(p => !p.WalletName.Equals(walletName, StringComparison.OrdinalIgnoreCase));
        if (disconnectedPlayerData != null)
        {
            var disconnectedPlayer = GetActivePlayer(disconnectedPlayerData);
            disconnectedPlayer?.TargetOpponentCastleOffline();
        }

        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.TargetSpectatorCastleOffline(walletName);
        }
    }

    [Server]
    public void HandleSpectatorDisconnected(NetworkConnection conn)
    {
        if (_spectators.Contains(conn))
        {
            _spectators.Remove(conn);
        }

        UpdateAllSpectatorsCount();
    }

    /// <summary>
    /// Agents have no connection, so GetActivePlayer returns null for them. They receive state only
    /// through InitializeAgent, UpdatePlayerAgentData and their own callbacks.
    /// </summary>
    [Server]
    public void RegisterAgent(CardGameAgent agent, string agentName)
    {
        var playerData = new PlayerData(null, agentName, agentName, false, null)
        {
            Agent = agent
        };
        _players.Add(agentName, playerData);

        agent.InitializeAgent(this, playerData);
    }

    /// <summary>
    /// Starts the choice phase. The stoneInProgress guard makes repeated calls do nothing until
    /// CheckEndGame clears it.
    /// </summary>
    [Server]
    public void StartMatch()
    {
        if (stoneInProgress)
            return;
        stoneInProgress = true;
        
        foreach (var playerData in _players.Values)
        {
            // Deals up to five cards to each player from the top of the deck. DealCardsToPlayer is
            // not used because it does nothing while gameInProgress is false. Example: with 7
            // cards left, the first player gets 5 and the second gets 2.
            for (int i = 0; i < 5; i++)
            {
                if (matchDeck.Count > 0)
                {
                    var cardId = matchDeck[0];
                    matchDeck.RemoveAt(0);
                    playerData.HandCard.Add(cardId);
                }
            }
            
            // Agents and players without a live identity skip the binding and scene load.
            if (playerData.Conn != null && playerData.Conn.identity != null)
            {
                var player = playerData.Conn.identity.GetComponent<Player>();
                if (player)
                {
                    player.SetMatchID(_matchID, this);
                    player.TargetLoadingScene(); 
                }
            }
        }

        _trackStoneCoroutine = StartCoroutine(TrackStoneGame());
    }

    /// <summary>
    /// Drives the choice phase in rounds. Each round lets agents choose and then counts down once
    /// per second, and the phase ends as a draw if the total budget runs out before anyone chooses.
    /// At the end of a round, the first entry in _players with a choice gets the first turn and the
    /// card phase starts. If nobody chose, the coroutine is replaced by a fresh run and the stone
    /// panels are reloaded at 30 seconds.
    /// </summary>
    private IEnumerator TrackStoneGame()
    {
        while (stoneInProgress)
        {
            foreach (var playerData in _players.Values)
            {
                if (playerData.Agent)
                    playerData.Agent.ResolveStone();
            }

            // Example: the first round lasts 60 seconds, and every later round lasts 30, including
            // rounds after a restart, because stoneTimeTracker stays true.
            serverStoneTime = stoneTimeTracker ? 30 : 60;
            
            while (serverStoneTime > 0)
            {
                yield return new WaitForSeconds(1);
                serverStoneTime--;
                serverStoneTotalTime--;

                stoneTimeTracker = true;

                // Example: with no choice at all, rounds of 60, 30, 30, 30 and 30 seconds bring
                // serverStoneTotalTime from 180 to 0 on the last tick, and both castles are set to
                // 0 for a draw.
                if (serverStoneTotalTime <= 0f && !anyPlayerMadeChoice)
                {
                    gameInProgress = true;
                    EndStoneGameAsDraw();
                    yield break;
                }
            }

            if (serverStoneTime == 0)
            {
                foreach (var playerData in _players.Values)
                {
                    // Reached when at most one player has a choice, because a decisive pair ends
                    // the phase in DetermineWinner and a tie resets both to -1. The player who
                    // chose takes the first turn, and every player is sent the opening state.
                    if (playerData.ChoiceState >= 0)
                    {
                        stoneInProgress = false;
                        gameInProgress = true;

                        playerData.Turn = true;
                        serverWallet = playerData.WalletName;
                        firstTurnWallet = playerData.WalletName;
                        _trackTurnsCoroutine = StartCoroutine(TrackTurns());
                        
                        foreach (var pd in _players.Values)
                        {
                            StartMatchAllData(pd.WalletName);
                        }
                        
                        if (_trackStoneCoroutine == null) break;
                        StopCoroutine(_trackStoneCoroutine);
                        _trackStoneCoroutine = null;
                        break;
                    }
                }

                // anyPlayerMadeChoice is cleared only by a tie, so after a tie with no new choice
                // this branch restarts the round again.
                if (!anyPlayerMadeChoice)
                {
                    if (_trackStoneCoroutine != null)
                    {
                        StopCoroutine(_trackStoneCoroutine);
                        _trackStoneCoroutine = null;
                    }

                    _trackStoneCoroutine = StartCoroutine(TrackStoneGame());
                    
                    foreach (var playerData in _players.Values)
                    {
                        var player = GetActivePlayer(playerData);
                        if (player != null)
                        {
                            player.RpcReloadStonePanel(30);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Setting every health to 0 makes CheckEndGame see both castles dead and record a draw.
    /// </summary>
    [Server]
    private void EndStoneGameAsDraw()
    {
        foreach (var pd in _players.Values)
            pd.Health = 0;
        UpdateStats();
        StartCoroutine(FinishGameDelayed(true));
    }

    /// <summary>
    /// Accepts one choice per player during the choice phase, and a player whose ChoiceState is not
    /// -1 is ignored until a tie resets it. The choices are resolved once every registered entry
    /// has chosen.
    /// </summary>
    [Server]
    public void PrepareMatch(string playerId, int choice)
    {
        if (_players.TryGetValue(playerId, out var playerData))
        {
            if (!stoneInProgress || playerData.ChoiceState != -1) return;
            playerData.ChoiceState = choice;
            anyPlayerMadeChoice = true;

            if (BothPlayersMadeChoice()) DetermineWinner();
        }
    }

    /// <summary>
    /// Compares each player's choice with the other's in the cycle 0 beats 1, 1 beats 2 and 2 beats
    /// 0. Example: choices 2 and 0 give the first turn to the player with 2. The winner gets Turn
    /// and becomes serverWallet and firstTurnWallet, TrackTurns starts and the stone coroutine
    /// stops, while the loser only has Turn cleared. Equal choices reset every ChoiceState to -1,
    /// restart a 30 second round and let agents choose again.
    /// </summary>
    [Server]
    private void DetermineWinner()
    {
        // The choices are copied before the loop, so the resets in the tie branch do not change
        // what later iterations compare.
        var choices = _players.Values.ToDictionary(playerData => playerData.WalletName,
            playerData => playerData.ChoiceState);

        foreach (var playerData in _players.Values)
        {
            var currentChoice = choices[playerData.WalletName];
            var otherChoices = choices.Where(p => p.Key != playerData.WalletName).Select(p => p.Value).ToList();

            foreach (var otherChoice in otherChoices)
            {
                if ((currentChoice == 0 && otherChoice == 2) || (currentChoice == 1 && otherChoice == 0) ||
                    (currentChoice == 2 && otherChoice == 1))
                {
                    playerData.Turn = false;
                }
                else if ((currentChoice == 2 && otherChoice == 0) || (currentChoice == 0 && otherChoice == 1) ||
                         (currentChoice == 1 && otherChoice == 2))
                {
                    gameInProgress = true;

                    playerData.Turn = true;
                    serverWallet = playerData.WalletName;
                    firstTurnWallet = playerData.WalletName;
                    _trackTurnsCoroutine = StartCoroutine(TrackTurns());
                    
                    foreach (var pd in _players.Values)
                    {
                        StartMatchAllData(pd.WalletName);
                    }
                    
                    stoneInProgress = false;
                    if (_trackStoneCoroutine == null) return;
                    StopCoroutine(_trackStoneCoroutine);
                    _trackStoneCoroutine = null;
                }
                else
                {
                    if (_trackStoneCoroutine != null)
                    {
                        StopCoroutine(_trackStoneCoroutine);
                        _trackStoneCoroutine = null;
                    }

                    _trackStoneCoroutine = StartCoroutine(TrackStoneGame());
                    anyPlayerMadeChoice = false;
                    
                    foreach (var pd in _players.Values)
                    {
                        pd.ChoiceState = -1;
                        var player = GetActivePlayer(pd);
                        if (player != null)
                        {
                            player.RpcReloadStonePanel(30);
                        }

                        if (pd.Agent)
                            pd.Agent.ResolveStone();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends the opening state of the card phase to one connected player. It hides the stone panel,
    /// sends the round, time and turn wallet, copies the hand and both sides' stats, and sends the
    /// opponent's hand size and the deck size. Agents and disconnected players get nothing.
    /// </summary>
    [Server]
    private void StartMatchAllData(string userId)
    {
        if (gameInProgress == false && stoneInProgress == false)
            return;

        if (_players.TryGetValue(userId, out var currentPlayerData))
        {
            var currentPlayer = GetActivePlayer(currentPlayerData);
            var opponentPlayerData = CalculateOpponentPlayerData(currentPlayerData);

            if (currentPlayer)
            {
                currentPlayer.RpcHiddenStonePanel();
                currentPlayer.RpcUpdateGameStats(serverTurn, serverTime, serverWallet);
                currentPlayer.SetTurn(currentPlayerData.Turn);
                
                currentPlayer.HandCards.Clear();
                currentPlayer.HandCards.AddRange(currentPlayerData.HandCard);
            
                currentPlayer.NetworkplayerHealth = currentPlayerData.Health;
                currentPlayer.NetworkplayerShield = currentPlayerData.Shield;
                currentPlayer.NetworkplayerRedMana = currentPlayerData.RedMana;
                currentPlayer.NetworkplayerGreenMana = currentPlayerData.GreenMana;
                currentPlayer.NetworkplayerBlueMana = currentPlayerData.BlueMana;
                currentPlayer.NetworkplayerRedIncome = currentPlayerData.RedIncome;
                currentPlayer.NetworkplayerGreenIncome = currentPlayerData.GreenIncome;
                currentPlayer.NetworkplayerBlueIncome = currentPlayerData.BlueIncome;
            
                currentPlayer.NetworkopponentHealth = opponentPlayerData.Health;
                currentPlayer.NetworkopponentShield = opponentPlayerData.Shield;
                currentPlayer.NetworkopponentRedMana = opponentPlayerData.RedMana;
                currentPlayer.NetworkopponentGreenMana = opponentPlayerData.GreenMana;
                currentPlayer.NetworkopponentBlueMana = opponentPlayerData.BlueMana;
                currentPlayer.NetworkopponentRedIncome = opponentPlayerData.RedIncome;
                currentPlayer.NetworkopponentGreenIncome = opponentPlayerData.GreenIncome;
                currentPlayer.NetworkopponentBlueIncome = opponentPlayerData.BlueIncome;
        
                currentPlayer.RpcUpdateOpponentHand(opponentPlayerData.HandCard.Count);
                currentPlayer.RpcUpdateDeckCount(matchDeck.Count);
            }
        }
    }

    /// <summary>
    /// Fully resyncs a reconnecting player. Identity, bet and spectator count are sent first, plus
    /// the stone panel with the remaining seconds and the player's own choice during the choice
    /// phase, and spectators are told the player's castle joined. Everything after that runs only
    /// once gameInProgress is set.
    /// </summary>
    [Server]
    public void StartSyncAllData(string walletName)
    {
        if (gameInProgress == false && stoneInProgress == false)
            return;

        if (_players.TryGetValue(walletName, out var currentPlayerData))
        {
            var currentPlayer = GetActivePlayer(currentPlayerData);

            if (!currentPlayer)
                return;
        
            currentPlayer.RpcSetSyncHookMatch();

            // Shows the domain name when one is set, and the wallet otherwise.
            string currentDisplayWallet = !string.IsNullOrEmpty(currentPlayerData.DomainName)
                ? currentPlayerData.DomainName
                : currentPlayerData.WalletName;
            currentPlayer.RpcUpdateLocalWallet(currentDisplayWallet);
            PlayerData opponentPlayerData = CalculateOpponentPlayerData(currentPlayerData);
            string opponentDisplayWallet = !string.IsNullOrEmpty(opponentPlayerData.DomainName)
                ? opponentPlayerData.DomainName
                : opponentPlayerData.WalletName;
            currentPlayer.RpcUpdateOpponentWallet(opponentDisplayWallet);
            currentPlayer.RpcUpdateMatchBet(_matchBet);

            if (stoneInProgress)
            {
                currentPlayer.TargetShowStonePanel(serverStoneTime, currentPlayerData.ChoiceState);
            }


            currentPlayer.NetworkspectatorCount = _spectators.Count;


            var spectators = GetAllSpectators();
            foreach (var spectator in spectators)
            {
                spectator.TargetSpectatorCastleJoin(currentPlayerData.WalletName, currentPlayer.myCastle);
            }
            
            if (gameInProgress == false)
                return;
            
            currentPlayer.SetTurn(currentPlayerData.Turn);
            
            currentPlayer.NetworkplayerHealth = currentPlayerData.Health;
            currentPlayer.NetworkplayerShield = currentPlayerData.Shield;
            currentPlayer.NetworkplayerRedMana = currentPlayerData.RedMana;
            currentPlayer.NetworkplayerGreenMana = currentPlayerData.GreenMana;
            currentPlayer.NetworkplayerBlueMana = currentPlayerData.BlueMana;
            currentPlayer.NetworkplayerRedIncome = currentPlayerData.RedIncome;
            currentPlayer.NetworkplayerGreenIncome = currentPlayerData.GreenIncome;
            currentPlayer.NetworkplayerBlueIncome = currentPlayerData.BlueIncome;

            currentPlayer.HandCards.Clear();
            // The hand is sent to the client as an array and then restored in the synced list.
            currentPlayer.TargetInitHand(currentPlayerData.HandCard.ToArray());
            currentPlayer.HandCards.AddRange(currentPlayerData.HandCard);

            currentPlayer.TableCards.Clear();
            currentPlayer.TableCards.AddRange(tableCards);
            
            currentPlayer.NetworkopponentHealth = opponentPlayerData.Health;
            currentPlayer.NetworkopponentShield = opponentPlayerData.Shield;
            currentPlayer.NetworkopponentRedMana = opponentPlayerData.RedMana;
            currentPlayer.NetworkopponentGreenMana = opponentPlayerData.GreenMana;
            currentPlayer.NetworkopponentBlueMana = opponentPlayerData.BlueMana;
            currentPlayer.NetworkopponentRedIncome = opponentPlayerData.RedIncome;
            currentPlayer.NetworkopponentGreenIncome = opponentPlayerData.GreenIncome;
            currentPlayer.NetworkopponentBlueIncome = opponentPlayerData.BlueIncome;
            
            currentPlayer.RpcUpdateOpponentHandInstant(opponentPlayerData.HandCard.Count);
            currentPlayer.RpcUpdateDeckCount(matchDeck.Count);
            currentPlayer.RpcUpdateGameStats( serverTurn, serverTime, serverWallet);
            currentPlayer.TargetUpdateUIAfterSync();

            if (currentPlayerData.Turn)
            {
                // A gap of exactly 3 rounds is the gap at which CheckLastPlayedTurn starts its
                // idle watch, so the client shows its waiting timer again. Example: serverTurn 7
                // and LastPlayedTurn 4.
                if (serverTurn - currentPlayerData.LastPlayedTurn == 3)
                {
                    currentPlayer.RpcBeginWaitingPlayerTimer();
                }
            }

            // A pending choice left by a card with a SelectChoise or DiscardCard ability is
            // restored only for the turn holder. The choice is offered again, or the discard panel
            // reopens with the remaining IncomeCardValue.
            if (currentPlayerData.IncomeCard == string.Empty)
                return;
            
            string cardId = currentPlayerData.IncomeCard;
            
            if (!currentPlayerData.Turn)
                return;
            
            var cardServer = serverDeck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId);
            var card = cardServer?.card;
            if (card == null)
            {
                return;
            }
            
            foreach (var ability in card.abilities)
            {
                if (ability.effect == AbilityEffect.SelectChoise)
                {
                    abilityManager.ProcessAbility(ability, currentPlayerData, opponentPlayerData);
                }
                else if (ability.effect == AbilityEffect.DiscardCard)
                {
                    currentPlayer.TargetSetDiscardPanel(currentPlayerData.IncomeCardValue);
                }
            }
        }
    }

    /// <summary>
    /// Fully syncs one spectator. The two entries from GetPlayers appear as first and second player
    /// in dictionary order, and the turn field is sent only after the choice phase. Hand sizes and
    /// the spectator count are then sent to every spectator, not only this one.
    /// </summary>
    [Server]
    public void StartSpectatorSyncAllData(NetworkConnection conn)
    {
        var player = GetPlayerFromConn(conn);
        if (!player)
            return;

        GetPlayers(out var currentPlayerData, out var opponentPlayerData);

        string firstPlayerDisplayWallet = !string.IsNullOrEmpty(currentPlayerData.DomainName)
            ? currentPlayerData.DomainName
            : currentPlayerData.WalletName;

        string secondPlayerDisplayWallet = !string.IsNullOrEmpty(opponentPlayerData.DomainName)
            ? opponentPlayerData.DomainName
            : opponentPlayerData.WalletName;
        
        player.RpcUpdateSpectatorPlayerWallet(firstPlayerDisplayWallet); // First Player
        player.RpcUpdateSpectatorOpponentWallet(secondPlayerDisplayWallet); // Second Player
        player.TargetSetWalletOrder(currentPlayerData.WalletName, opponentPlayerData.WalletName);
        player.RpcUpdateSpectatorMatchBet(_matchBet);
        
        player.NetworkplayerHealth = currentPlayerData.Health;
        player.NetworkplayerShield = currentPlayerData.Shield;
        player.NetworkplayerRedMana = currentPlayerData.RedMana;
        player.NetworkplayerGreenMana = currentPlayerData.GreenMana;
        player.NetworkplayerBlueMana = currentPlayerData.BlueMana;
        player.NetworkplayerRedIncome = currentPlayerData.RedIncome;
        player.NetworkplayerGreenIncome = currentPlayerData.GreenIncome;
        player.NetworkplayerBlueIncome = currentPlayerData.BlueIncome;
        if (!stoneInProgress)
        {
            player.NetworkplayerTurn = currentPlayerData.Turn ? 1 : 0;
        }
        
        player.SpectatorTableCards.Clear();
        player.SpectatorTableCards.AddRange(tableCards);
        
        player.NetworkopponentHealth = opponentPlayerData.Health;
        player.NetworkopponentShield = opponentPlayerData.Shield;
        player.NetworkopponentRedMana = opponentPlayerData.RedMana;
        player.NetworkopponentGreenMana = opponentPlayerData.GreenMana;
        player.NetworkopponentBlueMana = opponentPlayerData.BlueMana;
        player.NetworkopponentRedIncome = opponentPlayerData.RedIncome;
        player.NetworkopponentGreenIncome = opponentPlayerData.GreenIncome;
        player.NetworkopponentBlueIncome = opponentPlayerData.BlueIncome;
        
        player.RpcUpdateSpectatorDeckCount(matchDeck.Count);
        player.RpcUpdateGameStats(serverTurn, serverTime, serverWallet);
        player.TargetUpdateUIAfterSpectatorSync();
        
        SpawnSpectatorsHandsCard();
        UpdateAllSpectatorsCount();
    }

    [Server]
    public void AgentPlayCard(string walletName, string cardId)
    {
        if (_players.TryGetValue(walletName, out var playerData))
            PlaceCardOnTableForAgent(cardId, playerData);
    }

    /// <summary>
    /// Applies the same table rule as PlaceLocalCardOnTable: the first play in a new round or by a
    /// new player clears the table before the card is paid for and played.
    /// </summary>
    private void PlaceCardOnTableForAgent(string cardId, PlayerData playerData)
    {
        if (gameInProgress == false)
            return;

        if (_turnLastPlayedCard != serverTurn || _turnLastPlayer != serverWallet)
        {
            tableCards.Clear();

            foreach (var playerDataEntry in _players.Values)
            {
                var player = GetActivePlayer(playerDataEntry);
                if (player != null)
                {
                    player.TableCards.Clear();
                }
            }
        }

        SpendManaAndPlayCardForAgent(cardId, playerData);
    }

    /// <summary>
    /// Plays a card for an agent. It looks the card up in serverDeck, pays the cost, animates the
    /// card at its hand index for the opponent, moves it to the table and discard pile, runs every
    /// ability and schedules an end check. A card that is not in the deck or cannot be afforded
    /// changes nothing.
    /// </summary>
    private void SpendManaAndPlayCardForAgent(string cardId, PlayerData playerData)
    {
        if (!serverDeck || serverDeck.cards == null)
        {
            return;
        }

        var cardServer = serverDeck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId);
        var card = cardServer?.card;
        if (card == null)
        {
            return;
        }

        if (!TrySpendMana(card, playerData))
            return;

        var opponentPlayerData = CalculateOpponentPlayerData(playerData);
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer)
        {
            // The index must be read before the card is removed from the hand.
            int playerCardIndex = playerData.HandCard.IndexOf(cardId);
            if (playerCardIndex != -1)
            {
                opponentPlayer.RpcAnimateOpponentCardPlay(playerCardIndex);
            }
        }
        
        tableCards.Add(cardId);
        discardDeck.Add(cardId);
        playerData.HandCard.Remove(cardId);
        playerData.LastPlayedTurn = serverTurn;
        _turnLastPlayedCard = serverTurn;
        _turnLastPlayer = playerData.WalletName;

        foreach (var playerDataEntry in _players.Values)
        {
            var player = GetActivePlayer(playerDataEntry);
            if (player != null)
            {
                player.TableCards.Add(cardId);
            }
        }

        foreach (var ability in card.abilities)
        {
            // Marks this card as a pending choice or discard. If the card has several such
            // abilities, the value of the last one is kept.
            if (ability.effect == AbilityEffect.SelectChoise || ability.effect == AbilityEffect.DiscardCard)
            {
                playerData.IncomeCard = card.id;
                playerData.IncomeCardValue = ability.value; 
            }

            abilityManager.ProcessAbility(ability, playerData, opponentPlayerData);
        }

        UpdateStats();
        // Scheduled after every agent play. CheckEndGame returns false when no castle is at 0 or
        // below and none has reached 50.
        StartCoroutine(FinishGameDelayed(false));
        _lastPlayedCard = cardId;
    }

    /// <summary>
    /// Sends current health, shield, mana and income to every participant. Agents get it through
    /// UpdatePlayerAgentData with their opponent's data, and connected humans get their own and
    /// their opponent's synced fields. Spectators get the first and second entries of GetPlayers
    /// plus whose turn it is, and disconnected humans are skipped.
    /// </summary>
    [Server]
    private void UpdateStats()
    {
        foreach (var playerData in _players.Values)
        {
            if (playerData.Agent != null)
            {
                var opponentAgentData = GetOpponentAgentData(playerData.WalletName);
                playerData.Agent.UpdatePlayerAgentData(playerData, opponentAgentData);
            }
            else
            {
                var player = GetActivePlayer(playerData);
                if (player)
                {
                    var opponentPlayerData = CalculateOpponentPlayerData(playerData);
                    player.NetworkplayerHealth = playerData.Health;
                    player.NetworkplayerShield = playerData.Shield;
                    player.NetworkplayerRedMana = playerData.RedMana;
                    player.NetworkplayerGreenMana = playerData.GreenMana;
                    player.NetworkplayerBlueMana = playerData.BlueMana;
                    player.NetworkplayerRedIncome = playerData.RedIncome;
                    player.NetworkplayerGreenIncome = playerData.GreenIncome;
                    player.NetworkplayerBlueIncome = playerData.BlueIncome;

                    player.NetworkopponentHealth = opponentPlayerData.Health;
                    player.NetworkopponentShield = opponentPlayerData.Shield;
                    player.NetworkopponentRedMana = opponentPlayerData.RedMana;
                    player.NetworkopponentGreenMana = opponentPlayerData.GreenMana;
                    player.NetworkopponentBlueMana = opponentPlayerData.BlueMana;
                    player.NetworkopponentRedIncome = opponentPlayerData.RedIncome;
                    player.NetworkopponentGreenIncome = opponentPlayerData.GreenIncome;
                    player.NetworkopponentBlueIncome = opponentPlayerData.BlueIncome;
                }
            }
        }
        
        GetPlayers(out var myPlayer, out var oppPlayer);
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.NetworkplayerHealth = myPlayer.Health;
            spectator.NetworkplayerShield = myPlayer.Shield;
            spectator.NetworkplayerRedMana = myPlayer.RedMana;
            spectator.NetworkplayerGreenMana = myPlayer.GreenMana;
            spectator.NetworkplayerBlueMana = myPlayer.BlueMana;
            spectator.NetworkplayerRedIncome = myPlayer.RedIncome;
            spectator.NetworkplayerGreenIncome = myPlayer.GreenIncome;
            spectator.NetworkplayerBlueIncome = myPlayer.BlueIncome;
            spectator.NetworkplayerTurn = myPlayer.Turn ? 1 : 0;

            spectator.NetworkopponentHealth = oppPlayer.Health;
            spectator.NetworkopponentShield = oppPlayer.Shield;
            spectator.NetworkopponentRedMana = oppPlayer.RedMana;
            spectator.NetworkopponentGreenMana = oppPlayer.GreenMana;
            spectator.NetworkopponentBlueMana = oppPlayer.BlueMana;
            spectator.NetworkopponentRedIncome = oppPlayer.RedIncome;
            spectator.NetworkopponentGreenIncome = oppPlayer.GreenIncome;
            spectator.NetworkopponentBlueIncome = oppPlayer.BlueIncome;
        }
    }

    /// <summary>
    /// Surrender sets the player's health to 0, so CheckEndGame treats them as the loser. The
    /// opponent gets the forced-surrender stat, and the end check runs with abuse true, which
    /// withholds cleanMatchWin.
    /// </summary>
    [Server]
    public void SurrenderTheMatch(string playerID)
    {
        Debug.Log($"[MatchManager] SurrenderTheMatch called for {playerID}");
        if (!_players.TryGetValue(playerID, out var playerData))
        {
            return;
        }

        playerData.Health = 0;
        
        var opponent = CalculateOpponentPlayerData(playerData);
        StatTracker.AddOnce(opponent, "opponentForcedSurrender");

        UpdateStats();
        StartCoroutine(FinishGameDelayed(true));
    }
    
    /// <summary>
    /// Decides the result once a castle is at 0 or below or a castle reaches 50. Both at 0 or below
    /// is a draw, and otherwise IsVictory picks the winner. For each player it records win or draw
    /// stats, shows the outcome and resets the client, then it reports to MatchMaker, tells
    /// spectators the winning side, stops both coroutines and clears both phase flags. It returns
    /// false without changes when no phase is running or no end condition holds.
    /// </summary>
    [Server]
    private bool CheckEndGame(bool abuse)
    {
        if (!gameInProgress && !stoneInProgress)
            return false;

        bool bothDead          = _players.Values.All(p => p.Health <= 0);
        var  loser             = _players.Values.FirstOrDefault(p => p.Health <= 0);
        var  multiSelfDamagePd = _players.Values.FirstOrDefault(p => p.Health >= 50);

        if (!bothDead && loser == null && multiSelfDamagePd == null)
            return false;

        foreach (var pd in _players.Values)
        {
            bool isDraw    = bothDead;
            bool isVictory = !bothDead && IsVictory(pd);

            if (isVictory)
            {
                if (!abuse)
                {
                    StatTracker.AddOnce(pd, "cleanMatchWin");
                }

                // serverTurn counts rounds, so a win in round ten or earlier qualifies.
                if (serverTurn <= 10)
                {
                    StatTracker.AddOnce(pd, "opponentTenTurnWin");
                }

                // Example: a win with 1 health records matchOneHealthWin, a win with 50 or more
                // records castleHighHealthWin, and a win with 2 to 49 records neither.
                var h = pd.Health;
                if (h < 50)
                {
                    if (h == 1)
                    {
                        StatTracker.AddOnce(pd, "matchOneHealthWin");
                    }
                }
                else
                {
                    StatTracker.AddOnce(pd, "castleHighHealthWin");
                }

                StatTracker.Add(pd, "maxBetAmberWin", _matchBet);

                if (pd.StatsMetrics.DamageSelfTotal > 0)
                {
                    StatTracker.Add(pd, "damageSelfTotalWin", pd.StatsMetrics.DamageSelfTotal);
                }

                if (pd.StatsMetrics.SandGlass >= 2)
                {
                    StatTracker.AddOnce(pd, "playSandGlassTwoMatchWin");
                }

                if (pd.StatsMetrics.JihnStatus)
                {
                    StatTracker.AddOnce(pd, "playJihnShieldMatchWin");
                }

                if (pd.StatsMetrics.ExecutionStatus)
                {
                    StatTracker.AddOnce(pd, "playExecutionZeroDamage");
                }

                if (pd.StatsMetrics.MultiSelfDamage >= 3)
                {
                    StatTracker.AddOnce(pd, "multiSelfDamageCardsWin");
                }

                if (pd.StatsMetrics.DiscardCardCount >= 5)
                {
                    StatTracker.AddOnce(pd, "handDiscardFiveTimesWin");
                }

                if (pd.StatsMetrics.DiscardStatus)
                {
                    StatTracker.AddOnce(pd, "sixCardsDiscardWin");
                }

                if (pd.StatsMetrics.ExplosiveStatus >= 3)
                {
                    StatTracker.AddOnce(pd, "tripleExplosiveMatchWin");
                }
            }

            if (isDraw)
            {
                StatTracker.AddOnce(pd, "playMatchDraw");
            }

            var player = GetActivePlayer(pd);
            if (player != null)
            {
                if (isDraw)
                    player.RpcShowGameOutcome("Draw");
                else if (isVictory)
                    player.RpcShowGameOutcome("Victory");
                else
                    player.RpcShowGameOutcome("Defeat");

                player.ResetNetworkMatch();
                player.RpcHiddenStonePanel();
            }
        }
        
        GetPlayers(out var playerData, out var opponentData);
        // winnerSide is relative to the first entry of GetPlayers, which spectators see as the
        // player.
        PlayerType winnerSide;

        if (bothDead)
        {
            winnerSide = PlayerType.None;
            MatchMaker.Instance.FinishGame(
                _matchID,
                GameConstants.Web3.NullAddress,
                _matchType,
                abuse,
                tableCards
            );
        }
        else if (multiSelfDamagePd != null)
        {
            // A castle at 50 or more wins even while the other is alive, and this branch is
            // checked before the loser branch.
            winnerSide = (playerData == multiSelfDamagePd) ? PlayerType.Player : PlayerType.Opponent;

            MatchMaker.Instance.FinishGame(
                _matchID,
                multiSelfDamagePd.WalletName,
                _matchType,
                abuse,
                tableCards
            );
        }
        else
        {
            // With two players, the loop reports the single non-loser as the winner.
            winnerSide = (playerData != loser) ? PlayerType.Player : PlayerType.Opponent;

            foreach (var pd in _players.Values)
            {
                if (pd != loser)
                {
                    MatchMaker.Instance.FinishGame(
                        _matchID,
                        pd.WalletName,
                        _matchType,
                        abuse,
                        tableCards
                    );
                }
            }
        }

        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.RpcSpectatorShowGameOutcome(winnerSide);
        }

        if (_trackTurnsCoroutine != null) StopCoroutine(_trackTurnsCoroutine);
        _trackTurnsCoroutine = null;

        if (_trackStoneCoroutine != null) StopCoroutine(_trackStoneCoroutine);
        _trackStoneCoroutine = null;

        stoneInProgress = false;
        gameInProgress = false;
        
        return true;
    }

    /// <summary>
    /// Resets the round, timers, table and discard pile and reshuffles a full deck. Each player
    /// gets 2 of each mana, 1 of each income, 10 shield and 30 health, and hands and choices are
    /// cleared. StartMatch then returns at once if stoneInProgress is still set.
    /// </summary>
    private void StartNewAgentsMatch()
    {
        serverTurn = 0;
        serverTime = 60;
        serverStoneTime = 0;
        serverStoneTotalTime = 180;
        tableCards.Clear();
        discardDeck.Clear();
        _lastPlayedCard =  string.Empty;
        _turnLastPlayer = string.Empty;
        _turnLastPlayedCard = 0;
        
        matchDeck = serverDeck.cards.Select(card => card.card.id).ToList();
        Shuffle(matchDeck);

        foreach (var playerData in _players.Values)
        {
            playerData.BlueMana = 2;
            playerData.RedMana = 2;
            playerData.GreenMana = 2;
            playerData.BlueIncome = 1;
            playerData.RedIncome = 1;
            playerData.GreenIncome = 1;
            playerData.Shield = 10;
            playerData.Health = 30;
            playerData.HandCard.Clear();
            playerData.ChoiceState = -1;
        }

        StartMatch();
    }

    /// <summary>
    /// Reports the result to each agent. Victory is false on a draw; otherwise it means being
    /// winner when one is given, or not being defeat. Example: isDraw false, winner null and defeat
    /// B gives A true and B false. The opponent's health is reported as 0 when no other entry
    /// exists.
    /// </summary>
    private void NotifyAgentsMatchEnd(bool isDraw, PlayerData winner, PlayerData defeat)
    {
        foreach (var pd in _players.Values)
        {
            var agent = pd.Agent;
            if (agent == null)
                continue;

            var opponent = _players.Values.FirstOrDefault(x => x != pd);

            bool isVictory;
            if (isDraw)
            {
                isVictory = false;
            }
            else
            {
                isVictory = (winner != null) ? (pd == winner) : (pd != defeat);
            }

            int myHealth = pd.Health;
            int theirHealth = (opponent != null) ? opponent.Health : 0;

            agent.OnMatchEnded(isVictory, myHealth, theirHealth);
        }
    }

    /// <summary>
    /// Ends the turn early for the player who holds it, and drops requests within one second of the
    /// last switch. LastPlayedTurn is set so that ending a turn counts as activity for idle
    /// detection. TrackTurns is restarted so the next player gets a fresh 60 seconds and their
    /// income.
    /// </summary>
    [Server]
    public void ManualSkipTurn(Player player)
    {
        if (Time.time - _lastTurnSwitchTime < TurnSwitchDelay)
            return;
            
        if (player.walletName != serverWallet)
        {
            return;
        }
        
        var currentPlayerData = GetTurnPlayerData();
        currentPlayerData.LastPlayedTurn = serverTurn;
        
        if (_trackTurnsCoroutine != null)
            StopCoroutine(_trackTurnsCoroutine);
        _trackTurnsCoroutine = null;

        SwitchTurn();

        _trackTurnsCoroutine = StartCoroutine(TrackTurns());
        _lastTurnSwitchTime = Time.time;
    }
    
    /// <summary>
    /// Makes the same switch and restart as ManualSkipTurn, without the caller check and without
    /// touching LastPlayedTurn. It is reached from CheckSkipTurn when the turn holder's hand is
    /// empty.
    /// </summary>
    [Server]
    private void SkipTurn()
    {
        if (Time.time - _lastTurnSwitchTime < TurnSwitchDelay)
            return;
            
        if (_trackTurnsCoroutine != null)
            StopCoroutine(_trackTurnsCoroutine);
        _trackTurnsCoroutine = null;

        SwitchTurn();

        _trackTurnsCoroutine = StartCoroutine(TrackTurns());
        _lastTurnSwitchTime = Time.time;
    }

    /// <summary>
    /// Runs the card phase one turn per loop. It resets the clock to 60, adds income to the turn
    /// holder, advances and announces the turn, pushes stats and checks for idleness, then ticks
    /// once per second and switches turns at 0. Restarting the coroutine begins a fresh turn for
    /// whoever holds Turn, and that is how the first turn and skipped turns get their income.
    /// </summary>
    private IEnumerator TrackTurns()
    {
        while (gameInProgress)
        {
            serverTime = 60;
            GainManaIncome();
            UpdateTurns();
            UpdateStats();
            CheckLastPlayedTurn();

            while (serverTime > 0)
            {
                // At 11 seconds left, every connected player is sent the current time again, in
                // addition to the broadcast at turn start.
                if (serverTime == 11)
                {
                    foreach (var playerData in _players.Values)
                    {
                        var player = GetActivePlayer(playerData);
                        if (player)
                            player.RpcUpdateGameStats(serverTurn, serverTime, serverWallet);
                    }
                }
                yield return new WaitForSeconds(1);
                serverTime--;
            }
            
            SwitchTurn();
        }
    }

    /// <summary>
    /// Example: if A took the first turn, serverTurn becomes 1 at A's first turn, stays 1 during
    /// B's turn and becomes 2 at A's next turn. The agent holding the turn starts its decision
    /// delay, connected humans get their turn flag and the stats, and spectators get the stats.
    /// </summary>
    private void UpdateTurns()
    {
        if (firstTurnWallet == serverWallet)
            serverTurn++;
        
        foreach (var playerData in _players.Values)
        {
            if (playerData.Agent != null)
            {
                if (playerData.WalletName == serverWallet && playerData.Turn)
                {
                    playerData.Agent.StartDecisionDelay();
                }
            }
            else
            {
                var player = GetActivePlayer(playerData);
                if (player)
                {
                    player.SetTurn(playerData.Turn);
                    player.RpcUpdateGameStats(serverTurn, serverTime, serverWallet);
                }
            }
        }
        
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.RpcUpdateGameStats(serverTurn, serverTime, serverWallet);
        }
    }

    /// <summary>
    /// Adds each income to the matching mana of the turn holder. Example: with 2 mana and an income
    /// of 1, the colour goes to 3.
    /// </summary>
    private void GainManaIncome()
    {
        PlayerData playerData = GetTurnPlayerData();
        playerData.BlueMana += playerData.BlueIncome;
        playerData.GreenMana += playerData.GreenIncome;
        playerData.RedMana += playerData.RedIncome;
    }

    /// <summary>
    /// Moves Turn to the next key in _players and wraps around, so with two players the turn
    /// alternates. Pending choices are cleared for both players, the incoming player's
    /// BigDamageOneTurn is reset, and serverWallet follows the turn. The outgoing player is then
    /// checked for two stats and refilled to five cards: 2 cards left draws 3, and 5 or more draws
    /// none.
    /// </summary>
    private void SwitchTurn()
    {
        var playerKeys = _players.Keys.ToList();
        var currentTurnIndex = playerKeys.FindIndex(key => _players[key].Turn);
        var nextTurnIndex = (currentTurnIndex + 1) % _players.Count;

        _players[playerKeys[currentTurnIndex]].Turn = false;
        _players[playerKeys[currentTurnIndex]].IncomeCard = string.Empty;
        _players[playerKeys[currentTurnIndex]].IncomeCardValue = 0;
        _players[playerKeys[nextTurnIndex]].IncomeCard = string.Empty;
        _players[playerKeys[nextTurnIndex]].IncomeCardValue = 0;
        _players[playerKeys[nextTurnIndex]].StatsMetrics.BigDamageOneTurn = 0;
        _players[playerKeys[nextTurnIndex]].Turn = true;
        serverWallet = _players[playerKeys[nextTurnIndex]].WalletName;
        
        var currentPlayer = _players[playerKeys[currentTurnIndex]];
        var opponent = CalculateOpponentPlayerData(currentPlayer);

        // Records that the outgoing player left the opponent at 1 health with no shield.
        if (opponent.Health == 1 & opponent.Shield == 0)
        {
            StatTracker.AddOnce(currentPlayer, "oneDamageShortToWin");
        }

        if (currentPlayer.StatsMetrics.DamageSelfTotal > 20 && serverTurn < 4)
        {
            StatTracker.AddOnce(currentPlayer, "loseTwentyHealthTurnWin");
        }

        int requiredCards = 5 - currentPlayer.HandCard.Count;
        if (requiredCards > 0)
        {
            DealCardsToPlayer(requiredCards, currentPlayer);
        }
    }

    /// <summary>
    /// If the turn holder has not played or skipped for 3 or more rounds, their client starts a
    /// waiting timer and a 60 second watch begins. Example: LastPlayedTurn 4 and serverTurn 7
    /// starts the watch.
    /// </summary>
    private void CheckLastPlayedTurn()
    {
        PlayerData currentPlayerData = GetTurnPlayerData();

        if (serverTurn - currentPlayerData.LastPlayedTurn >= 3)
        {
            var player = GetActivePlayer(currentPlayerData);
            if (player != null)
            {
                player.RpcBeginWaitingPlayerTimer();
            }
            StartCoroutine(TrackLastPlayedTurn(currentPlayerData));
        }
    }

    /// <summary>
    /// Checks once per second. Any play, drop or manual skip sets LastPlayedTurn to serverTurn,
    /// which brings the gap below 3 and ends the watch without a loss; otherwise the player is
    /// marked as loser after 60 seconds.
    /// </summary>
    private IEnumerator TrackLastPlayedTurn(PlayerData currentPlayerData)
    {
        int stableTime = 60;

        while (stableTime > 0)
        {
            yield return new WaitForSeconds(1);
            stableTime--;

            if (serverTurn - currentPlayerData.LastPlayedTurn < 3)
            {
                yield break;
            }
        }

        MarkPlayerAsLoser(currentPlayerData);
    }

    /// <summary>
    /// Has the same effect as a surrender without the opponent stat: health goes to 0, stats are
    /// pushed, and the end check runs with abuse true.
    /// </summary>
    [Server]
    private void MarkPlayerAsLoser(PlayerData playerData)
    {
        playerData.Health = 0;
        UpdateStats();
        StartCoroutine(FinishGameDelayed(true));
    }

    /// <summary>
    /// Draws up to numberOfCards from the top of the deck, during the card phase only, and deals
    /// fewer when both the deck and the discard pile are empty. The dealt ids are appended to the
    /// player's synced hand. The opponent and spectators get the new hand size, and everyone gets
    /// the deck count.
    /// </summary>
    public void DealCardsToPlayer( int numberOfCards, PlayerData currentPlayerData)
    {
        if (gameInProgress == false)
            return;
        
        var dealtCardIds = new List<string>();
        
        for (int i = 0; i < numberOfCards; i++)
        {
            if (matchDeck.Count > 0)
            {
                var cardId = matchDeck[0];
                matchDeck.RemoveAt(0);
                currentPlayerData.HandCard.Add(cardId);
                dealtCardIds.Add(cardId);

                // When the last card is drawn, the discard pile becomes the new deck with one copy
                // per id, in shuffled order. Example: a discard pile of a, b, a gives a deck of a
                // and b.
                if (matchDeck.Count == 0)
                {
                    matchDeck.AddRange(discardDeck);
                    discardDeck.Clear();

                    matchDeck = matchDeck.GroupBy(card => card).Select(group => group.First()).ToList();
                    Shuffle(matchDeck);
                }
            }
        }

        var player = GetActivePlayer(currentPlayerData);
        if (player != null)
        {
            player.HandCards.AddRange(dealtCardIds);
        }

        var opponentPlayerData = CalculateOpponentPlayerData(currentPlayerData);
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
        {
            opponentPlayer.RpcUpdateOpponentHand(currentPlayerData.HandCard.Count);
        }
        
        SpawnSpectatorsHandsCard();
        DeckCountSetup();
    }

    /// <summary>
    /// Sends hand sizes to every spectator, with the first entry of GetPlayers as the player and
    /// the second as the opponent.
    /// </summary>
    private void SpawnSpectatorsHandsCard()
    {
        GetPlayers(out var currentPlayer, out var opponentPlayer);
        
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.RpcSpawnSpectatorOpponentHand(opponentPlayer.HandCard.Count);
            spectator.RpcSpawnSpectatorPlayerHand(currentPlayer.HandCard.Count);
        }
    }

    /// <summary>
    /// Adds numberOfCards copies of the last played card to the turn holder's hand. If reached
    /// while a card's abilities are running, this is the card played before that one, because
    /// _lastPlayedCard is updated afterwards.
    /// </summary>
    public void DealLastPlayedCardToPlayer(int numberOfCards)
    {
        var playerData = GetTurnPlayerData();
        var dealtCardIds = new List<string>();

        for (int i = 0; i < numberOfCards; i++)
        {
            if (_lastPlayedCard != null)
            {
                playerData.HandCard.Add(_lastPlayedCard);
                dealtCardIds.Add(_lastPlayedCard);
            }
        }

        var player = GetActivePlayer(playerData);
        if (player != null)
        {
            player.HandCards.AddRange(dealtCardIds);
        }

        var opponentPlayerData = CalculateOpponentPlayerData(playerData);
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
        {
            opponentPlayer.RpcUpdateOpponentHand(playerData.HandCard.Count);
        }
        SpawnSpectatorsHandsCard();
    }
    
    /// <summary>
    /// Plays a card for the turn holder, and is ignored outside the card phase or when the card is
    /// not in their hand. Example of the table rule: A's two plays in round 3 both stay on the
    /// table, while B's first play in the same round clears it first because serverWallet has
    /// changed.
    /// </summary>
    [Server]
    public void PlaceLocalCardOnTable(string cardId)
    {
        if (gameInProgress == false)
            return;
        
        var playerData = GetTurnPlayerData();

        if (!playerData.HandCard.Contains(cardId))
            return;
        
        if (_turnLastPlayedCard != serverTurn || _turnLastPlayer != serverWallet)
        {
            tableCards.Clear();

            foreach (var pd in _players.Values)
            {
                var player = GetActivePlayer(pd);
                if (player != null)
                {
                    player.TableCards.Clear();
                }
            }
            
            var spectators = GetAllSpectators();
            foreach (var spectator in spectators)
            {
                spectator.SpectatorTableCards.Clear();
            }
        }

        SpendManaAfterPlayCard(cardId);
    }

    /// <summary>
    /// Pays for and plays the turn holder's card. After the cost is paid, the opponent and
    /// spectators animate the card at its hand index and every table list gets the card. The card
    /// is then removed at the same index from both the data hand and the synced hand, which keeps
    /// the two parallel. Each ability then runs and per-card stats are tracked, and once a castle
    /// reaches 0 or 50 the remaining abilities are skipped. A card with a choice or discard ability
    /// leaves the turn open; otherwise an empty hand ends the turn.
    /// </summary>
    private void SpendManaAfterPlayCard(string cardId)
    {
        bool hasChoiceAbility = false;
        var playerData = GetTurnPlayerData();
        var cardServer = serverDeck.cards.FirstOrDefault(c => c.card != null && c.card.id == cardId);
        var card = cardServer?.card;
        
        if (card == null)
        {
            return;
        }

        if (!TrySpendMana(card, playerData))
        {
            return;
        }

        var opponentPlayerData = CalculateOpponentPlayerData(playerData);
        
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
        {
            int playerCardIndex = playerData.HandCard.IndexOf(cardId);
            if (playerCardIndex != -1)
            {
                opponentPlayer.RpcAnimateOpponentCardPlay(playerCardIndex);
            }
        }

        GetPlayers(out var currentPlayer, out var opponentPlayerInfo);

        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.SpectatorTableCards.Add(cardId);
            
            // Which hand spectators animate depends on whether the first entry of GetPlayers holds
            // the turn.
            if (currentPlayer.Turn)
            {
                int playerCardIndex = currentPlayer.HandCard.IndexOf(cardId);
                if (playerCardIndex != -1)
                {
                    spectator.RpcAnimateSpectatorPlayerCardPlay(playerCardIndex);
                }
            }
            else
            {
                int opponentCardIndex = opponentPlayerInfo.HandCard.IndexOf(cardId);
                if (opponentCardIndex != -1)
                {
                    spectator.RpcAnimateSpectatorOpponentCardPlay(opponentCardIndex);
                }
            }
        }

        foreach (var pd in _players.Values)
        {
            var player = GetActivePlayer(pd);
            if (player != null)
                player.TableCards.Add(cardId);
        }

        int cardIndex = playerData.HandCard.IndexOf(cardId);
        var currentPlayerObj = GetActivePlayer(playerData);

        // The index is checked against the synced hand, because the same index is removed from it
        // below.
        if (cardIndex < 0 || cardIndex >= currentPlayerObj.HandCards.Count)
        {
            Debug.LogWarning($"[MatchManager] Play card on table failed: Invalid card index {cardIndex}, cardId: {cardId}");
            return;
        }

        playerData.HandCard.RemoveAt(cardIndex);
        playerData.LastPlayedTurn = serverTurn;
        _turnLastPlayedCard = serverTurn;
        _turnLastPlayer = playerData.WalletName;

        currentPlayerObj.HandCards?.RemoveAt(cardIndex);
        
        tableCards.Add(cardId);
        discardDeck.Add(cardId);

        foreach (var ability in card.abilities)
        {
            if (ability.effect == AbilityEffect.SelectChoise || ability.effect == AbilityEffect.DiscardCard)
            {
                playerData.IncomeCard = card.id;
                playerData.IncomeCardValue = ability.value;
                hasChoiceAbility = true;
            }

            abilityManager.ProcessAbility(ability, playerData, opponentPlayerData);
            
            // Card-specific stats are evaluated after each ability, using the state that ability
            // left.
            switch (cardId)
            {
                case "sandglass":
                    playerData.StatsMetrics.SandGlass += 1;
                    break;
                
                case "jihn":
                    if (playerData.StatsMetrics.JihnStatus) break;
                    // Example: an own shield of 3 against an opponent shield of 8 sets JihnStatus,
                    // and once it is true it is not evaluated again.
                    playerData.StatsMetrics.JihnStatus = opponentPlayerData.Shield >= (playerData.Shield + 5);
                    break;
                
                case "cruel_execution":
                    if (playerData.StatsMetrics.ExecutionStatus) break;
                    // Set when the opponent still has shield after the ability has run, and kept
                    // once true.
                    playerData.StatsMetrics.ExecutionStatus = opponentPlayerData.Shield > 0;
                    break;
                
                case "explosive_mixture":
                    playerData.StatsMetrics.ExplosiveStatus += 1;
                    if (playerData.Health == 0 && playerData.Shield == 0)
                    {
                        StatTracker.AddOnce(playerData, "destroySelfCastleByMixture");
                    }
                    break;
                
                case "swap_potion":
                    if (playerData.Health == 0)
                    {
                        StatTracker.AddOnce(playerData, "potionSwapMatchLose");
                    }
                    break;
            }
            
            // Schedules the delayed end check and leaves the loop, so no further abilities of this
            // card apply.
            if (ShouldEndGame())
            {
                UpdateStats();
                StartCoroutine(FinishGameDelayed(false));
                break;
            }
        }

        UpdateStats();
        _lastPlayedCard = cardId;
        
        // The turn stays open until ChooseAbility, a discard call or the turn timer resolves the
        // pending choice.
        if (hasChoiceAbility)
            return; 

        CheckSkipTurn();
    }

    /// <summary>
    /// Applies the option picked for a pending choice card to the turn holder. For the three listed
    /// ability ids it also draws one card, then it clears the pending card, pushes stats and ends
    /// the turn if the hand is empty.
    /// </summary>
    public void ChooseAbility(Ability ability)
    {
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();

        abilityManager.ProcessAbility(ability, playerData, opponentPlayerData);

        string abilityId = ability.id;
        if (abilityId == "gain_mana_red2_coin" || abilityId == "gain_mana_green2_coin" || abilityId == "gain_mana_blue2_coin")
        {
            DealCardsToPlayer(1, playerData);
        }
        
        playerData.IncomeCard = string.Empty;
        UpdateStats();
        CheckSkipTurn();
    }


    /// <summary>
    /// Agent version of ChooseAbility, which does not end the turn on an empty hand.
    /// </summary>
    public void AgentChooseAbility(Ability ability)
    {
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();

        abilityManager.ProcessAbility(ability, playerData, opponentPlayerData);

        string abilityId = ability.id;
        if (abilityId == "gain_mana_red2_coin" || abilityId == "gain_mana_green2_coin" || abilityId == "gain_mana_blue2_coin")
        {
            DealCardsToPlayer(1, playerData);
        }
        
        playerData.IncomeCard = string.Empty;
        UpdateStats();
    }

    /// <summary>
    /// Discards a card by its hand index from both the data hand and the synced hand, and counts as
    /// activity for idle detection. The opponent and spectators dissolve the card at the same
    /// index. An unknown card id gives index -1 and is rejected.
    /// </summary>
    public void DropLocalCard(string userId, string cardId)
    {
        if (gameInProgress == false)
            return;

        if (_players.TryGetValue(userId, out var playerData))
        {
            var cardIndex = playerData.HandCard.IndexOf(cardId);
            var currentPlayer = GetActivePlayer(playerData);

            if (cardIndex < 0 || cardIndex >= currentPlayer.HandCards.Count)
            {
                Debug.LogWarning($"[MatchManager] Drop local card failed: Invalid card index {cardIndex} for user {userId}, cardId: {cardId}");
                return;
            }

            playerData.HandCard.RemoveAt(cardIndex);
            currentPlayer.HandCards?.RemoveAt(cardIndex);
            discardDeck.Add(cardId);
            playerData.LastPlayedTurn = serverTurn;

            var opponentPlayerData = CalculateOpponentPlayerData(playerData);

            var opponentPlayer = GetActivePlayer(opponentPlayerData);
            opponentPlayer?.RpcRemoveOpponentCardDissolve(cardIndex);
            
            GetPlayers(out var current, out var opponent);

            var spectators = GetAllSpectators();
            foreach (var spectator in spectators)
            {
                if (current.Turn)
                    spectator.RpcRemoveSpectatorPlayerCardDissolve(cardIndex);
                else
                    spectator.RpcRemoveSpectatorOpponentCardDissolve(cardIndex);
            }
            
            CheckSkipTurn();
        }
    }
    
    /// <summary>
    /// Discards the turn holder's whole hand, iterating backwards so removals do not shift indexes
    /// not yet visited. The synced hand is cleared, and the opponent and spectators remove every
    /// card on that side. The turn is not ended here.
    /// </summary>
    public void BurnPlayerAllCard()
    {
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();
        
        for (int i = playerData.HandCard.Count - 1; i >= 0; i--)
        {
            var cardId = playerData.HandCard[i];
            discardDeck.Add(cardId);
            playerData.HandCard.RemoveAt(i);
        }
        
        var currentPlayer = GetActivePlayer(playerData);
        if (currentPlayer != null)
        {
            currentPlayer.HandCards.Clear();
        }
        
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
        {
            opponentPlayer.RpcRemoveCardFromOpponentHandAll();
        }
        
        GetPlayers(out var current, out var opponent);
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            if (current.Turn)
                spectator.RpcRemoveSpectatorCardFromPlayerHandAll();
            else 
                spectator.RpcRemoveSpectatorCardFromOpponentHandAll();
        }
    }
    
    /// <summary>
    /// Discards the opponent's whole hand. The spectator sides are swapped compared with
    /// BurnPlayerAllCard because the burned hand belongs to the player not holding the turn. The
    /// pending choice is cleared, and the turn ends if the holder's own hand is empty.
    /// </summary>
    public void BurnOpponentAllCard()
    {
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();
        
        for (int i = opponentPlayerData.HandCard.Count - 1; i >= 0; i--)
        {
            var cardId = opponentPlayerData.HandCard[i];
            discardDeck.Add(cardId);
            opponentPlayerData.HandCard.RemoveAt(i);
        }
        
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
        {
            opponentPlayer.HandCards.Clear();
        }
        
        var currentPlayer = GetActivePlayer(playerData);
        if (currentPlayer != null)
        {
            currentPlayer.RpcRemoveCardFromOpponentHandAll();
        }
        
        playerData.IncomeCard = string.Empty;
        
        GetPlayers(out var current, out var opponent);
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            if (!current.Turn)
                spectator.RpcRemoveSpectatorCardFromPlayerHandAll();
            else
                spectator.RpcRemoveSpectatorCardFromOpponentHandAll();
        }
        
        CheckSkipTurn();
    }
    
    /// <summary>
    /// Removes up to IncomeCardValue chosen opponent cards. Indexes are filtered to the hand,
    /// deduplicated and sorted from high to low, so each removal leaves the lower indexes valid.
    /// Example: indexes 1, 3, 3, 7 with 5 cards and a value of 2 remove 3 and then 1. Each removal
    /// lowers the value, the pending card is cleared at 0, and the client gets the remaining value.
    /// </summary>
    public void DissolveMultipleOpponentCards(int[] cardIndexes)
    {
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();

        var selectedIndexes = (cardIndexes ?? Array.Empty<int>())
            .Where(i => i >= 0 && i < opponentPlayerData.HandCard.Count)
            .Distinct()
            .OrderByDescending(i => i)
            .Take(Math.Max(playerData.IncomeCardValue, 0))
            .ToList();

        foreach (var i in selectedIndexes)
        {
            if (i < opponentPlayerData.HandCard.Count)
            {
                var cardId = opponentPlayerData.HandCard[i];
                discardDeck.Add(cardId);
                opponentPlayerData.HandCard.RemoveAt(i);
                playerData.IncomeCardValue--;

                var opponentPlayer = GetActivePlayer(opponentPlayerData);
                opponentPlayer?.HandCards?.RemoveAt(i);
                
                var currentPlayer = GetActivePlayer(playerData);
                currentPlayer?.RpcRemoveOpponentCardDissolve(i);
            }
        }
        
        if (playerData.IncomeCardValue <= 0)
        {
            playerData.IncomeCard = string.Empty;
        }
        
        var player = GetActivePlayer(playerData);
        player?.TargetChangeCardDiscardValue(playerData.IncomeCardValue);
        
        GetPlayers(out var current, out var opponent);
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            foreach (var i in selectedIndexes)
            {
                if (current.Turn)
                    spectator.RpcRemoveSpectatorOpponentCardDissolve(i);
                else
                    spectator.RpcRemoveSpectatorPlayerCardDissolve(i);
            }
        }
    }
    
    /// <summary>
    /// Acts only on the Self target. It discards the turn holder's whole hand as BurnPlayerAllCard
    /// does, then CheckSkipTurn ends the turn because the hand is empty, subject to the one-second
    /// switch delay.
    /// </summary>
    public void DiscardAllCard(AbilityTarget target)
    {
        if (target != AbilityTarget.Self)
            return;
        
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();

        for (int i = playerData.HandCard.Count - 1; i >= 0; i--)
        {
            var cardId = playerData.HandCard[i];
            discardDeck.Add(cardId);
            playerData.HandCard.RemoveAt(i);
        }

        var currentPlayer = GetActivePlayer(playerData);
        if (currentPlayer != null)
        {
            currentPlayer.HandCards.Clear();
        }

        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
        {
            opponentPlayer.RpcRemoveCardFromOpponentHandAll();
        }
        
        GetPlayers(out var current, out var opponent);
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            if (current.Turn)
                spectator.RpcRemoveSpectatorCardFromPlayerHandAll();
            else
                spectator.RpcRemoveSpectatorCardFromOpponentHandAll();
        }
        
        CheckSkipTurn();
    }

    /// <summary>
    /// Agent discard, accepted only from the turn holder. The hand index is read before removal so
    /// that the opponent dissolves the matching slot.
    /// </summary>
    [Server]
    public void AgentDiscardCard(string userId, string cardId)
    {
        if (!_players.TryGetValue(userId, out var playerData))
            return;
            
        if (serverWallet != playerData.WalletName)
            return;

        var cardIndex = playerData.HandCard.IndexOf(cardId);
        discardDeck.Add(cardId);
        playerData.HandCard.Remove(cardId);
        playerData.LastPlayedTurn = serverTurn;

        var opponentPlayerData = GetOpponentPlayerData();
        var opponentPlayer = GetActivePlayer(opponentPlayerData);
        if (opponentPlayer != null)
            opponentPlayer.RpcRemoveOpponentCardDissolve(cardIndex);
    }

    /// <summary>
    /// Removes one opponent card for a pending discard. An out-of-range index falls back to 0, so
    /// index 9 with 4 cards removes card 0, and nothing happens with an empty hand or a value of 0.
    /// Each removal lowers the value and clears the pending card at 0. The opponent's synced hand
    /// loses the same id, or its first card if that id is absent.
    /// </summary>
    [Server]
    public void DissolveOpponentCard(int cardIndex)
    {
        var playerData = GetTurnPlayerData();
        var opponentPlayerData = GetOpponentPlayerData();

        var opponentHandCount = opponentPlayerData?.HandCard?.Count ?? 0;
        if (opponentHandCount == 0)
            return;

        var safeIndex = (cardIndex >= 0 && cardIndex < opponentHandCount) ? cardIndex : 0;

        if (opponentPlayerData != null && opponentPlayerData.HandCard != null)
        {
            var cardId = opponentPlayerData.HandCard[safeIndex];

            if (playerData.IncomeCardValue == 0)
                return;

            discardDeck.Add(cardId);
            playerData.IncomeCardValue--;
            if (playerData.IncomeCardValue == 0)
                playerData.IncomeCard = string.Empty;

            opponentPlayerData.HandCard.RemoveAt(safeIndex);

            var player = GetActivePlayer(playerData);
            if (player)
            {
                player.RpcRemoveOpponentCardDissolve(safeIndex);
                player.TargetChangeCardDiscardValue(playerData.IncomeCardValue);
            }

            var opponentPlayer = GetActivePlayer(opponentPlayerData);
            if (opponentPlayer?.HandCards != null)
            {
                int visualIndex = opponentPlayer.HandCards.IndexOf(cardId);
                if (visualIndex >= 0)
                {
                    opponentPlayer.HandCards.RemoveAt(visualIndex);
                }
                else
                {
                    if (opponentPlayer.HandCards.Count > 0)
                        opponentPlayer.HandCards.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// A player wins when alive and either the other castle is at 0 or below or their own health is
    /// 50 or more.
    /// </summary>
    private bool IsVictory(PlayerData pd)
    {
        bool opponentDead = _players.Values.Any(x => x != pd && x.Health <= 0);
        bool multiSelfDamage = pd.Health >= 50;
        return pd.Health > 0 && (opponentDead || multiSelfDamage);
    }

    private bool BothPlayersMadeChoice() => _players.All(p => p.Value.ChoiceState != -1);

    /// <summary>
    /// Fisher–Yates shuffle. Random.Range with int bounds excludes the upper bound, so each
    /// position swaps with itself or a later one.
    /// </summary>
    private void Shuffle<T>(IList<T> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var randomIndex = UnityEngine.Random.Range(i, list.Count);
            (list[i], list[randomIndex]) = (list[randomIndex], list[i]);
        }
    }

    /// <summary>
    /// Ends the turn when its holder has no cards left.
    /// </summary>
    public void CheckSkipTurn()
    {
        var playerData = GetTurnPlayerData();
        if (playerData.HandCard.Count == 0 && playerData.Turn)
        {
            SkipTurn();
        }
    }

    /// <summary>
    /// Agent version of ManualSkipTurn, without the one-second delay and without updating
    /// _lastTurnSwitchTime.
    /// </summary>
    [Server]
    public void AgentSkipTurn(string walletName)
    {
        if (walletName != serverWallet)
            return;
            
        var currentPlayerData = GetTurnPlayerData();
        currentPlayerData.LastPlayedTurn = serverTurn;
        
        if (_trackTurnsCoroutine != null)
            StopCoroutine(_trackTurnsCoroutine);
        _trackTurnsCoroutine = null;

        SwitchTurn();
        _trackTurnsCoroutine = StartCoroutine(TrackTurns());
    }

    #endregion

    #region Utils
    
    /// <summary>
    /// Returns the first entry with Turn set, or null if no entry has it.
    /// </summary>
    private PlayerData GetTurnPlayerData()
    {
        return _players.Values.FirstOrDefault(pd => pd.Turn);
    }

    private PlayerData GetOpponentPlayerData()
    {
        return _players.Values.FirstOrDefault(pd => !pd.Turn);
    }
    
    private PlayerData GetOpponentAgentData(string agentName)
    {
        return _players.Values.FirstOrDefault(playerData => playerData.WalletName != agentName);
    }

    /// <summary>
    /// Compares references, so with two players it returns the other entry and with one player it
    /// returns null.
    /// </summary>
    private PlayerData CalculateOpponentPlayerData(PlayerData currentPlayerData)
    {
        return _players.Values.FirstOrDefault(pd => pd != currentPlayerData);
    }

    private string CalculateOpponentWallet(PlayerData currentPlayerData)
    {
        var opponentPlayerData = _players.Values.FirstOrDefault(pd => pd != currentPlayerData);
        return opponentPlayerData?.WalletName;
    }

    /// <summary>
    /// Returns the live dictionary, so callers see the registered entries directly and can change
    /// them.
    /// </summary>
    public Dictionary<string, PlayerData> GetPlayers() => _players;

    public bool IsPlayerRegistered(string walletName)
    {
        return _players.ContainsKey(walletName);
    }

    /// <summary>
    /// Returns null for agents and for disconnected players, whose connection is null or has no
    /// identity.
    /// </summary>
    private Player GetActivePlayer(PlayerData playerData)
    {
        if (playerData.Conn != null && playerData.Conn.identity != null)
        {
            return playerData.Conn.identity.GetComponent<Player>();
        }

        return null;
    }

    /// <summary>
    /// Deducts the card's cost from the pool of its colour, but only when that pool holds enough.
    /// Example: a Red card costing 3 with 5 red mana leaves 2. Any other card type, or too little
    /// mana, returns false and spends nothing.
    /// </summary>
    private bool TrySpendMana(Card card, PlayerData playerData)
    {
        bool spent = false;
        switch (card.type)
        {
            case CardType.Red:
                if (playerData.RedMana >= card.coast)
                {
                    playerData.RedMana-= card.coast;
                    spent = true;
                }
                break;
            case CardType.Green:
                if (playerData.GreenMana >= card.coast)
                {
                    playerData.GreenMana-= card.coast;
                    spent = true;
                }
                break;
            case CardType.Blue:
                if (playerData.BlueMana >= card.coast)
                {
                    playerData.BlueMana-= card.coast;
                    spent = true;
                }
                break;
        }

        if (spent)
            return true;
        return false;
    }

    private void DeckCountSetup()
    {
        foreach (var playerData in _players.Values)
        {
            var player = GetActivePlayer(playerData);
            if (player != null)
            {
                player.RpcUpdateDeckCount(matchDeck.Count);
            }
        }
        var spectators = GetAllSpectators();
        foreach (var spectator in spectators)
        {
            spectator.RpcUpdateSpectatorDeckCount(matchDeck.Count);
        }
    }
    
    [Server]
    public NetworkConnection GetPlayerConnectionByWallet(string walletName)
    {
        if (_players.TryGetValue(walletName, out var playerData))
        {
            return playerData.Conn;
        }

        return null;
    }

    [Server]
    public string GetPlayerTokenByWallet(string walletName)
    {
        if (_players.TryGetValue(walletName, out var playerData))
        {
            return playerData.FirebaseToken;
        }

        return null;
    }

    
    /// <summary>
    /// Resolved on each enumeration, skipping connections without an identity or a Player
    /// component.
    /// </summary>
    private IEnumerable<Player> GetAllSpectators()
    {
        return _spectators.Where(conn => conn != null && conn.identity != null)
            .Select(conn => conn.identity.GetComponent<Player>())
            .Where(spectator => spectator != null);
    }

    private Player GetPlayerFromConn(NetworkConnection conn)
    {
        if (conn == null || conn.identity == null)
            return null;
        
        return conn.identity.GetComponent<Player>();
    }

    /// <summary>
    /// Takes the first two entries in dictionary enumeration order, and sets both to null when
    /// fewer than two are registered.
    /// </summary>
    private void GetPlayers(out PlayerData player, out PlayerData opponent)
    {
        var playerDataList = _players.Values.ToList();
        if (playerDataList.Count >= 2)
        {
            player = playerDataList[0];
            opponent = playerDataList[1];
        }
        else
        {
            player = null;
            opponent = null;
        }
    }

    
    /// <summary>
    /// Tests the same end conditions as CheckEndGame without side effects, and is used to stop a
    /// card's remaining abilities.
    /// </summary>
    [Server]
    private bool ShouldEndGame()
    {
        if (!gameInProgress && !stoneInProgress)
            return false;

        bool bothDead = _players.Values.All(p => p.Health <= 0);
        var loser = _players.Values.FirstOrDefault(p => p.Health <= 0);
        var multiSelfDamageCastle = _players.Values.FirstOrDefault(p => p.Health >= 50);

        return bothDead || loser != null || multiSelfDamageCastle != null;
    }

    /// <summary>
    /// Waits 0.3 seconds before the end check and forwards abuse, which withholds cleanMatchWin
    /// when true. It is true for a surrender, an idle loss and the choice-phase draw, and false
    /// after card plays.
    /// </summary>
    [Server]
    private IEnumerator FinishGameDelayed(bool abuse)
    {
        yield return new WaitForSeconds(0.3f);
        CheckEndGame(abuse);
    }

    /// <summary>
    /// Sends each player's stats to OperatorService when their snapshot is not empty.
    /// </summary>
    [Server]
    public void PushMetricsAfterMatch()
    {
        foreach (PlayerData playerData in _players.Values)
        {
            if (playerData.Stat.Snapshot().Count > 0)
            {
                OperatorService.SendMatchMetricsRequest(playerData.WalletName, playerData.Stat.Snapshot());
            }
        }
    }

    #endregion
}
