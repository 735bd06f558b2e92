/*
 * Fills one transaction history row, choosing the localized label, sign and colour from whether
 * the entry is a deposit.
 */
using TMPro;
using UnityEngine;
using Model;

public class TransactionHistoryItem : MonoBehaviour
{
    [Header("UI Elements")]
    public TMP_Text statusText;
    public TMP_Text amountText;

    [Header("Transaction Colors")]
    [SerializeField] private Color depositColor = new Color(0.9058824f, 0.6431373f, 0.1411765f, 1f);
    [SerializeField] private Color withdrawalColor = Color.red;

    /// <summary>
    /// The label key is set only when statusText carries a CustomLocalizedText. The amount is
    /// printed as given after a sign, so a deposit of 25 reads +25 in depositColor and a withdrawal
    /// of 25 reads -25 in withdrawalColor.
    /// </summary>
    public void Setup(TransactionHistoryData data)
    {
        if (data.isDeposit)
        {
            var customLocalizedText = statusText.GetComponent<CustomLocalizedText>();
            if (customLocalizedText != null)
                customLocalizedText.SetLocalizationKey("player-profile-deposit-transaction");
            amountText.text = $"+{data.amount}";
            amountText.color = depositColor;
        }
        else
        {
            var customLocalizedText = statusText.GetComponent<CustomLocalizedText>();
            if (customLocalizedText != null)
                customLocalizedText.SetLocalizationKey("player-profile-withdraw-transaction");
            amountText.text = $"-{data.amount}";
            amountText.color = withdrawalColor;
        }
    }
}
