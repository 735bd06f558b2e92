using System;
using System.Numerics;
using System.Threading.Tasks;
using UnityEngine;
using Thirdweb;
using Thirdweb.Unity;
using Model;

public static class BattleContractService
{
    public static async Task<BigInteger> GetTotalGamesDrawn(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        var totalDrawnOf = await contract.Read<BigInteger>("getTotalDrawnOf", address);

        return totalDrawnOf;
    }

    public static async Task<BigInteger> GetTotalGamesLost(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        var totalLostOf = await contract.Read<BigInteger>("getTotalLostOf", address);
        
        return totalLostOf;
    }

    public static async Task<BigInteger> GetTotalGamesWin(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        var totalWonOf = await contract.Read<BigInteger>("getTotalWonOf", address);

        return totalWonOf;
    }
    
    public static async Task<BigInteger> GetCryptoPnl(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        var getPnl = await contract.Read<BigInteger>("getPnL", address);

        return getPnl;
    }
    
    public static async Task<BigInteger[]> GetAllPlayedGames(string walletAddress)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        var getAllPlayedOf = await contract.Read<BigInteger[]>("getAllPlayedOf", walletAddress);

        return getAllPlayedOf;
    }
    
    public static async Task<GameDetails> GetGameDetails(BigInteger gameId)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        var gameJsonData = await contract.Read<object[]>("getGame", gameId);

        // Создаем объект GameDetails, заполняя его данными
        GameDetails gameDetails = new GameDetails
        {
            Id = gameId,
            State = (BigInteger)gameJsonData[0],
            Stakes = (BigInteger)gameJsonData[1],
            Player1 = ((string)gameJsonData[2]).ToLower(),
            Player2 = ((string)gameJsonData[3]).ToLower(),
            Winner = ((string)gameJsonData[4]).ToLower(),
            Unit = (BigInteger)gameJsonData[5]
        };

        return gameDetails;
    }
}
