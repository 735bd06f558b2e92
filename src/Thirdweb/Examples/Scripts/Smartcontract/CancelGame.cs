/*
 * Calls cancelGame on the battle contract from the active wallet for one match id, then refreshes
 * the MATIC balance on success, reports any failure as a notification, and hides the cancel panel
 * whatever the outcome.
 */
using System;
using System.Numerics;
using UnityEngine;
using Thirdweb.Unity;

namespace Thirdweb.Examples.Scripts.Smartcontract
{
    // Cancels the player's own crypto game that nobody joined yet: the battle contract refunds the bet. MatchRow
    // opens the "CancelGame" panel meanwhile; it is closed when the transaction is done.
    public class CancelGame : MonoBehaviour
    {
        public static CancelGame Instance;

        /// <summary>
        /// The first instance claims Instance; any later copy destroys its own GameObject.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it; every failure, including a non-numeric
        /// matchId, ends in the catch.
        /// </summary>
        public async void CancelMatch(string matchId)
        {
            try
            {
                var contractBattle = await ThirdwebManager.Instance.GetContract(address: EnvironmentManager.Current.battleContract, chainId: 137, abi: EnvironmentManager.Current.battleContractAbi);

                // BigInteger.Zero attaches no native coin; BigInteger.Parse needs matchId as a
                // base-10 integer string.
                var transactionResult = await ThirdwebContract.Write(ThirdwebManager.Instance.GetActiveWallet(), contractBattle, "cancelGame", BigInteger.Zero, BigInteger.Parse(matchId));

                if (transactionResult.TransactionHash != null)
                {
                    Debug.Log("[Custom Call] Write Successful " + transactionResult);

                    // Updates the MATIC balance only after a write that returned a hash.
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
                // Runs after success, error or exception alike, so the panel always closes.
                DialogManager.Instance.HideCancelGamePanel();
            }
        }

        void OnErrorMode(string error)
        {
            NotificationManager.ShowNotification("[Fetch ERC20] Cancel Game Error: " + error);
            Debug.Log("[Fetch ERC20] Error " + error);
        }
    }
}
