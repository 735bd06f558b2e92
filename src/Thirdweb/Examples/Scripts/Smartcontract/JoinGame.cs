/*
 * Lets a player join an existing match with a token bet, using two chained transactions. Approve
 * fetches the Amber token contract on chain 137 and calls approve so the battle contract may take
 * the bet from the active wallet. Only when that write returns a transaction hash does it start
 * Join, which sends joinGame with the match id and 0.1 of the native coin attached, then refreshes
 * the MATIC balance. Failures go through OnErrorMode, which notifies the player and hides the
 * panel.
 */
using System;
using System.Numerics;
using UnityEngine;
using Thirdweb.Unity;

namespace Thirdweb.Examples.Scripts.Smartcontract
{
    // The "JoinGame" panel: once the creator accepts the join request, approves the bet in Amber and joins the
    // battle contract's game; the server starts the match when it sees the second player on chain.
    public class JoinGame : MonoBehaviour
    {
        public static JoinGame Instance;

        void Awake()
        {
            // Keeps the first instance as the singleton; a later copy destroys its whole
            // GameObject.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public async void Approve(string matchId, string betAmount)
        {
            try
            {
                var contractAmber = await ThirdwebManager.Instance.GetContract(address: EnvironmentManager.Current.amberContract, chainId: 137, abi: EnvironmentManager.Current.amberContractAbi);

                // The bet is a decimal string in whole tokens converted with 18 decimals, so " 2.5
                // " becomes 2500000000000000000 wei; text that is not a number throws and ends in
                // OnErrorMode.
                var amountInWei = Nethereum.Web3.Web3.Convert.ToWei(betAmount.Trim(), Nethereum.Util.UnitConversion.EthUnit.Ether);

                // Arguments after the contract are the method, the native value sent (zero here),
                // then approve's spender and amount.
                var transactionResult = await ThirdwebContract.Write(ThirdwebManager.Instance.GetActiveWallet(), contractAmber, "approve", BigInteger.Zero, EnvironmentManager.Current.battleContract, amountInWei);

                Debug.Log("Approve transaction hash: " + transactionResult.TransactionHash);

                if (transactionResult.TransactionHash != null)
                {
                    // Join is async void and not awaited, so Approve's catch never sees Join's
                    // errors; Join catches them itself.
                    Join(BigInteger.Parse(matchId));
                }
                else
                {
                    OnErrorMode("TransactionResult is null");
                }
            }
            catch (Exception exception)
            {
                OnErrorMode(exception.Message);
            }
        }

        async void Join(BigInteger gameId)
        {
            try
            {
                var contractBattle = await ThirdwebManager.Instance.GetContract(address: EnvironmentManager.Current.battleContract, chainId: 137, abi: EnvironmentManager.Current.battleContractAbi);

                // 0.1 × 10^18 = 100000000000000000 wei, sent as the native value of the joinGame
                // call.
                var gasFee = (BigInteger)(0.1m * (decimal)Math.Pow(10, 18));

                var transactionResult = await ThirdwebContract.Write(ThirdwebManager.Instance.GetActiveWallet(), contractBattle, "joinGame", gasFee, gameId);

                if (transactionResult.TransactionHash != null)
                {
                    Debug.Log("[Custom Call] Write Successful " + transactionResult);

                    await MaticManager.Instance.FetchMaticAsync();
                }
                else
                {
                    OnErrorMode("transactionResult is null");
                }
            }
            catch (Exception exception)
            {
                OnErrorMode(exception.Message);
            }
            finally
            {
                // The panel is hidden on every way out of Join, including after OnErrorMode has
                // already hidden it.
                HideJoinGamePanel();
            }
        }

        public void HideJoinGamePanel()
        {
            DialogManager.Instance.HideJoinGamePanel();
        }

        void OnErrorMode(string error)
        {
            NotificationManager.ShowNotification("[Fetch ERC20] Join Game Error: " + error);
            HideJoinGamePanel();
            Debug.Log("[Fetch ERC20] Error " + error);
        }
    }
}
