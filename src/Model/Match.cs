/*
 * Lobby-side records for matches. A Match holds its ID, bet string, MatchType and the list of
 * WalletEntry players, plus pending join requests, progress flags and the winner wallet. The PvP
 * constructor seeds the list with the creator, so the creator sits at index 0. Parameterless
 * constructors on Match, WalletEntry and SpectatorMatch let serializers build empty instances, and
 * SpectatorMatch holds only a match ID.
 */
using System;
using System.Collections.Generic;

namespace Model
{
    [System.Serializable]
    public enum MatchType
    {
        Crypto,
        Free,
        Agent
    }
    
    [Serializable]
    public class Match
    {
        public string matchID;
        public string bet; 
        public MatchType matchType;

        // This list stores wallet + domain pairs for each player
        public List<WalletEntry> wallets = new List<WalletEntry>();
        /// <summary>
        /// Field initializers run under both constructors, so wallets and joinRequests are never
        /// null on a freshly built Match.
        /// </summary>
        public List<PlayerRequest> joinRequests = new List<PlayerRequest>();

        public bool inMatch = false;
        public bool matchFull = false;
        public bool matchFinished = false;
        public string winnerWallet;

        // Constructor for PvP match
        public Match(string matchID, string bet, string wallet, MatchType type, string domain = null)
        {
            this.matchID = matchID;
            this.bet = bet;
            this.matchType = type;
            inMatch = false;
            matchFull = false;
            matchFinished = false;

            // Add the creator to the wallets list
            wallets.Add(new WalletEntry(wallet, domain));
        }

        public Match()
        {
        }
    }
    
    [Serializable]
    public class WalletEntry
    {
        public string walletName;
        public string domainName;

        public WalletEntry()
        {
        }    
        
        public WalletEntry(string walletName, string domainName = null)
        {
            this.walletName = walletName;
            this.domainName = domainName;
        }
    }

    [Serializable]
    public class SpectatorMatch
    {
        public string matchID;

        public SpectatorMatch(string matchID)
        {
            this.matchID = matchID;
        }   

        public SpectatorMatch()
        {
        }
    }
}
