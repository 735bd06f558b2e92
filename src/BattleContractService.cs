/*
 * Reads a player's battle statistics and game records from the battle smart contract through the
 * Thirdweb SDK. Every method asks ThirdwebManager for a contract handle, using the address and ABI
 * in EnvironmentManager.Current on chain id 137, and then makes one read call by contract function
 * name. The class keeps no state of its own, so each call fetches the handle again. Counters and
 * PnL come back as BigInteger values. The list of played games comes back as BigInteger ids that
 * can be passed to GetGameDetails, which maps the raw result into a GameDetails.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using UnityEngine;
using Thirdweb;
using Thirdweb.Unity;
using Model;

public static class BattleContractService
{
    /// <summary>
    /// Passes the wallet address as the only argument to getTotalDrawnOf. The lost and won methods
    /// below differ only in the function name they call.
    /// </summary>
    public static async Task<BigInteger> GetTotalGamesDrawn(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        return await contract.Read<BigInteger>("getTotalDrawnOf", address);
    }

    public static async Task<BigInteger> GetTotalGamesLost(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        return await contract.Read<BigInteger>("getTotalLostOf", address);
    }

    public static async Task<BigInteger> GetTotalGamesWin(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        return await contract.Read<BigInteger>("getTotalWonOf", address);
    }
    
    public static async Task<BigInteger> GetCryptoPnl(string address)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        return await contract.Read<BigInteger>("getPnL", address);
    }
    
    /// <summary>
    /// Returns the ids of the games the wallet took part in. Each id is a key that GetGameDetails
    /// accepts.
    /// </summary>
    public static async Task<BigInteger[]> GetAllPlayedGames(string walletAddress)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        return await contract.Read<BigInteger[]>("getAllPlayedOf", walletAddress);
    }
    
    public static async Task<GameDetails> GetGameDetails(BigInteger gameId)
    {
        var contract = await ThirdwebManager.Instance.GetContract(
            address: EnvironmentManager.Current.battleContract,
            chainId: 137,
            abi: EnvironmentManager.Current.battleContractAbi);
        
        // getGame returns its fields as an untyped array, so the indexes below must follow the
        // contract's output order: state, stake, first player, second player, winner, unit. An
        // element of any other type makes its cast throw.
        var gameFields = await contract.Read<object[]>("getGame", gameId);

        // Создаем объект GameDetails, заполняя его данными
        GameDetails gameDetails = new GameDetails
        {
            Id = gameId,
            State = (BigInteger)gameFields[0],
            Stakes = (BigInteger)gameFields[1],
            Player1 = ((string)gameFields[2]).ToLower(),
            Player2 = ((string)gameFields[3]).ToLower(),
            Winner = ((string)gameFields[4]).ToLower(),
            Unit = (BigInteger)gameFields[5]
        };

        return gameDetails;
    }
}
