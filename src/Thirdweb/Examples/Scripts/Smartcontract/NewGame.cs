/*
 * Drives the create-game panel. The amount field is kept to digits capped at 250000. ApproveGame
 * then lets the battle contract spend that many tokens, and once the approval returns a hash,
 * Create calls createGame with the same amount. _inProgress blocks repeat submits and preset bets
 * while a request runs; OnErrorMode clears it on failure, and OnEnable clears it whenever the
 * panel is shown again. Both steps return early when the local player already has a match, and
 * Create hides the panel whenever it ends.
 */
using System;
using System.Numerics;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Text.RegularExpressions;
using Thirdweb.Unity;

namespace Thirdweb.Examples.Scripts.Smartcontract
{
    public class NewGame : MonoBehaviour
    {
        [SerializeField] private TMP_InputField amountAmber;
        [SerializeField] private GameObject buttonText;
        [SerializeField] private GameObject imageLoading;
        bool _inProgress;

        void Start()
        {
            amountAmber.onValueChanged.AddListener(ValidateInput);
        }

        private void OnDestroy()
        {
            amountAmber.onValueChanged.RemoveListener(ValidateInput);
        }

        void ValidateInput(string text)
        {
            // Strips every non-digit character; e.g. "12a3" becomes "123".
            var newText = Regex.Replace(text, @"[^0-9]", "");

            if (int.TryParse(newText, out int value))
            {
                // Values above 250000 are replaced by the cap. If writing the text raises the
                // event again, the cleaned string passes through unchanged.
                amountAmber.text = value > 250000 ? "250000" : newText;
            }
            else
            {
                // no digits, or more than an int holds
                amountAmber.text = newText.Length > 0 ? "250000" : newText;
            }
        }

        void OnEnable()
        {
            amountAmber.text = "";
            amountAmber.placeholder.enabled = true;
            buttonText.SetActive(true);
            imageLoading.SetActive(false);
            _inProgress = false;
        }

        public async void ApproveGame()
        {
            try
            {
                if(Player.LocalPlayer.currentMatch != null)
                    return;

                if (int.TryParse(amountAmber.text, out int amount))
                {
                    // Amounts below 10 are raised to 10 in the field, and that field text is what
                    // gets converted below; text that does not parse is left as it is.
                    if (amount < 10)
                        amountAmber.text = "10";
                }

                if (_inProgress)
                    return;
                
                _inProgress = true;
                buttonText.SetActive(false);
                imageLoading.SetActive(true);

                var contractAmber = await ThirdwebManager.Instance.GetContract(address: EnvironmentManager.Current.amberContract, chainId: 137, abi: EnvironmentManager.Current.amberContractAbi);

                // Converts the whole-token amount in the field to base units with 18 decimals;
                // e.g. "25" becomes 25 × 10^18.
                var amountInWei = Nethereum.Web3.Web3.Convert.ToWei(amountAmber.text.Trim(), Nethereum.Util.UnitConversion.EthUnit.Ether);

                // Approves the battle contract as spender for amountInWei and sends no native
                // value with the call.
                var transactionResult = await ThirdwebContract.Write(ThirdwebManager.Instance.GetActiveWallet(),contractAmber, "approve", BigInteger.Zero, EnvironmentManager.Current.battleContract, amountInWei);

                Debug.Log("Approve transaction hash: " + transactionResult.TransactionHash);

                if (transactionResult.TransactionHash != null)
                {
                    Debug.Log("[Custom Call] Write Successful " + transactionResult);
                    // Create is async void and is not awaited, so it runs on by itself and handles
                    // its own errors. _inProgress stays set until an error occurs or OnEnable runs
                    // again.
                    Create(amountInWei);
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

        async void Create(BigInteger betInWei)
        {
            try
            {
                if(Player.LocalPlayer.currentMatch != null)
                    return;
                
                var contractBattle = await ThirdwebManager.Instance.GetContract(address: EnvironmentManager.Current.battleContract, chainId: 137, abi: EnvironmentManager.Current.battleContractAbi);
                
                // 0.1 scaled by 10^18, passed as the native value sent with createGame, in the
                // same slot where the approve call passes zero.
                var gasFee = (BigInteger)(0.1m * (decimal)Math.Pow(10, 18));

                var transactionResult = await ThirdwebContract.Write(ThirdwebManager.Instance.GetActiveWallet(), contractBattle, "createGame", gasFee, betInWei);
                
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
                // Runs on success, on error and on the early return alike.
                HideCreateGamePanel();
            }
        }

        public void SetupBet(string bet)
        {
            // Ignored while a request runs, so a preset bet cannot change the amount
            // mid-transaction.
            if (_inProgress) return;
            amountAmber.text = bet;
        }

        public void HideCreateGamePanel()
        {
            DialogManager.Instance.HideCreateGamePanel();
        }

        void OnErrorMode(string error)
        {
            NotificationManager.ShowNotification("[Fetch ERC20] Create Game Error: " + error);
            _inProgress = false;
            buttonText.SetActive(true);
            imageLoading.SetActive(false);
            Debug.Log("[Fetch ERC20] Error " + error);
        }
    }
}
