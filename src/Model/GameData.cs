using System.Numerics;

namespace Model
{
    [System.Serializable]
    public class MatchData
    {
        public int id;
        public BigInteger state;
        public string stakes;
        public string player1;
        public string player1Domain;
        public string player2;
        public string player2Domain;
        public string winner;
    }

    [System.Serializable]
    public class GamesArray
    {
        public MatchData[] games;
    }
    public class GameDetails
    {
        // Properties according to the contract's Game structure
        public BigInteger Id { get; set; }
        public BigInteger State { get; set; }     // 0 - Ready, 1 - InGame, 2 - Finished
        public BigInteger Stakes { get; set; }    // Stakes size
        public string Player1 { get; set; }       // Player wallet addresses
        public string Player2 { get; set; }       // Player wallet addresses
        public string Winner { get; set; }       // Player wallet addresses
        public BigInteger Unit { get; set; }      // Time in seconds (if not used, you can leave it empty)
    }

    [System.Serializable]
    public class TransactionHistoryData
    {
        public bool isDeposit;      // true - пополнение, false - снятие
        public decimal amount;      // Сумма транзакции
    }
}
