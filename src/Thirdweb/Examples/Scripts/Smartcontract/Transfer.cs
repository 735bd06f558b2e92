/*
 * Drives a UI panel that sends the Amber token from the active thirdweb wallet to an address the
 * user types in. Each time the panel is enabled it clears both fields, restores the idle state and
 * caches the Amber balance from AmberManager. The amount field is filtered on every edit.
 * TransferAmber reads both fields, converts the amount to wei and sends it through the wallet,
 * then closes the panel and restores the idle state whatever the outcome.
 */
using System;
using System.Numerics;
using System.Text.RegularExpressions;
using Nethereum.Util;
using Nethereum.Web3;
using Thirdweb.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Thirdweb.Examples.Scripts.Smartcontract
{
    public class Transfer : MonoBehaviour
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
        private GameObject allAmberButton;

        [SerializeField]
        private TextMeshProUGUI amberCountText;

        /// <summary>
        /// Copied from the input fields only when a transfer starts.
        /// </summary>
        private string _walletAddress;

        private string _amount;

        /// <summary>
        /// Balance text cached in OnEnable; ApplyAllAmber puts it into the amount field unchanged.
        /// </summary>
        private string _currentAmber;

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

            _currentAmber = AmberManager.Instance.GetAmberBalance().ToString();

            ShowAmberBalance();
        }

        /// <summary>
        /// Strips everything except digits, dots and commas, so "12a,5" becomes "12,5". Assigning
        /// the text can fire onValueChanged again, but that second pass finds nothing to remove.
        /// </summary>
        private void ValidateInput(string text)
        {
            // Проверка на наличие текста, не являющегося числом
            string validText = Regex.Replace(text, @"[^0-9.,]", "");

            amountText.text = validText;
        }

        private void ShowAmberBalance()
        {
            amberCountText.text = $"Amber: {AmberManager.Instance.GetAmberBalance()}";
        }

        public void ApplyAllAmber()
        {
            amountText.text = _currentAmber;
        }

        public async void TransferAmber()
        {
            try
            {
                // The finally block still runs after this return, so the panel is hidden a second
                // time and the idle state is restored.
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
                // A comma is read as the decimal point only when the text has no dot. For example,
                // "1,5" becomes "1.5", is parsed with the invariant culture and is scaled by 10^18
                // to 1500000000000000000 wei. Text that does not parse throws into the catch
                // below.
                BigInteger amountInWei = Web3.Convert.ToWei(decimal.Parse(_amount.Contains('.') ? _amount : _amount.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture), UnitConversion.EthUnit.Ether);

                // Проведение транзакции с токенами
                var transactionResult = await wallet.Transfer(
                    137,
                    _walletAddress,
                    amountInWei,
                    EnvironmentManager.Current.amberContract
                );

                // A null result is reported to the user instead of being thrown.
                if (transactionResult != null)
                {
                    await MaticManager.Instance.FetchMaticAsync();

                    Debug.Log($"[Custom Call] Transfer Successful {transactionResult}");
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
            DialogManager.Instance.HideTransferAmberPanel();
        }
    }
}
