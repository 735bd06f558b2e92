/*
 * Drives a UI panel that sends the wallet balance labelled POL from the active thirdweb wallet to
 * an address the user types in. Enabling the panel clears both fields, restores the idle state and
 * starts an asynchronous balance fetch. That fetch fills both the label and the full-precision
 * cache that ApplyAllMatic uses. The transfer button reads both fields, converts the amount to wei
 * and sends it with a fixed token address, and it always hides the panel afterwards.
 */
using System;
using System.Text.RegularExpressions;
using System.Numerics;
using Nethereum.Util;
using Nethereum.Web3;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thirdweb.Examples.Scripts.Smartcontract
{
    public class TransferMatic : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField walletText;

        [SerializeField]
        private TMP_InputField amountText;

        [SerializeField]
        private GameObject transferText;

        [SerializeField]
        private GameObject imageLoading;

        [SerializeField]
        private GameObject allMaticButton;

        [SerializeField]
        private TextMeshProUGUI maticCountText;

        private string _walletAddress;

        private string _amount;

        /// <summary>
        /// Null until the first balance fetch succeeds, and a failed fetch leaves it as it was.
        /// </summary>
        private string _currentMatic;

        // Start is called before the first frame update
        void Start()
        {
            amountText.onValueChanged.AddListener(ValidateInput);
        }

        private void OnDestroy()
        {
            amountText.onValueChanged.RemoveListener(ValidateInput);
        }

        void OnEnable()
        {
            walletText.text = "";
            walletText.placeholder.enabled = true;

            amountText.text = "";
            amountText.placeholder.enabled = true;

            transferText.SetActive(true);
            imageLoading.SetActive(false);

            // Not awaited, so OnEnable returns before the balance arrives. A press of
            // ApplyAllMatic in that window still sees the previous value.
            GetMaticBalance();
        }

        /// <summary>
        /// Only digits, dots and commas survive, so "0.5 POL" becomes "0.5".
        /// </summary>
        private void ValidateInput(string text)
        {
            // Проверка на наличие текста, не являющегося числом
            string validText = Regex.Replace(text, @"[^0-9.,]", "");

            amountText.text = validText;
        }

        private async void GetMaticBalance()
        {
            try
            {
                var result = await ThirdwebManager.Instance.GetActiveWallet().GetBalance(137, null);
                // The label gets a four-decimal, comma-grouped form. The cache below keeps a plain
                // form that the amount field can accept as typed.
                var matic = Thirdweb.Utils.ToEth(result.ToString(), 4, true);

                _currentMatic = Thirdweb.Utils.ToEth(result.ToString(), 18, false); // the whole balance, not the shortened text shown
                maticCountText.text = $"POL: {matic}";
            }
            catch (Exception e)
            {
                // Errors are only logged, so the label keeps its previous text.
                Debug.Log(e.Message);
            }
        }

        public void ApplyAllMatic()
        {
            amountText.text = _currentMatic;
        }

        public async void TransferMaticButton()
        {
            try
            {
                // As with any early return here, the finally block still hides the panel again and
                // restores the idle state.
                if (walletText.text == string.Empty || amountText.text == string.Empty)
                {
                    HideTransferPanel();
                    NotificationManager.ShowNotification(
                        LocalizationManager.Instance.GetLocalizedValue("player-notification-transfer-empty-fields")
                    );
                    return;
                }

                transferText.SetActive(false);
                imageLoading.SetActive(true);

                _walletAddress = walletText.text;
                _amount = amountText.text;

                IThirdwebWallet wallet = ThirdwebManager.Instance.GetActiveWallet();
                // Same conversion as the Amber panel: "2,25" has no dot, so it becomes "2.25" and
                // then 2250000000000000000 wei. Text that fails to parse lands in the catch.
                BigInteger amountInWei = Web3.Convert.ToWei(decimal.Parse(_amount.Contains('.') ? _amount : _amount.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture), UnitConversion.EthUnit.Ether);

                // Проведение транзакции с токенами
                var transactionResult = await wallet.Transfer(
                    137,
                    _walletAddress,
                    amountInWei,
                    "0xEeeeeEeeeEeEeeEeEeEeeEEEeeeeEeeeeeeeEEeE"
                );

                // The success log is written before the MaticManager refresh, so it appears even
                // if that refresh throws. Such a throw then reaches the catch and is shown as a
                // transfer error.
                if (transactionResult != null)
                {
                    Debug.Log($"[Custom Call] Transfer Successful {transactionResult}");

                    await MaticManager.Instance.FetchMaticAsync();
                }
                else
                {
                    NotificationManager.ShowNotification(
                        $"[Custom Call] Transfer Write Failed: transactionResult is null"
                    );
                }
            }
            catch (Exception ex)
            {
                NotificationManager.ShowNotification($"[Fetch ERC20] Transfer Error: {ex.Message}");
                Debug.Log($"[Fetch ERC20] Error {ex.Message}");
            }
            finally
            {
                HideTransferPanel();
                transferText.SetActive(true);
                imageLoading.SetActive(false);
            }
        }

        public void HideTransferPanel()
        {
            DialogManager.Instance.HideTransferMaticPanel();
        }
    }
}
