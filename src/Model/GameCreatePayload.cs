/*
 * Serializable record of one game: creator and opponent wallets, type, bet and ID as strings,
 * winner wallet, an abuse flag and table cards.
 */
using System;
using System.Collections.Generic;


namespace Model
{
    [Serializable]
    public class GameCreatePayload
    {
        public string creatorWallet;
        public string opponentWallet;
        public string gameType;        // e.g. "free", "ai", "crypto"
        public string bet;             // e.g. "0", "1000"
        public string gameId;
        public string winnerWallet;
        public bool abuse;
        public List<string> tableCards;
    }
}
