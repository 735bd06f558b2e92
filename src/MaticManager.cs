using System.Collections.Generic;
using System.Threading.Tasks;
using Thirdweb;
using Thirdweb.Examples;
using Thirdweb.Unity;
using UnityEngine;
using TMPro;

public class MaticManager : MonoBehaviour
{
    public static MaticManager Instance;
    
    [SerializeField] private List<TMP_Text> balanceTexts;
    
    void Awake()
    {
        if (!Instance)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public async Task FetchMaticAsync()
    {
        // Get the balance of the connected account
        try
        {
            // Get the smart wallet
            var wallet = ThirdwebManager.Instance.GetActiveWallet();

            var balance = await wallet.GetBalance(137);
            
            // Display the balance in eth (or other native token symbol for non mainnet networks)
            var polBalance = balance.ToString().ToEth(4, true);

            foreach (var balanceText in balanceTexts)
            {
                balanceText.text = polBalance;
            }
            Debug.Log($"New balance is {polBalance}");
            
            var amberManager = AmberManager.Instance;
            var walletAddress = await wallet.GetAddress();
            await amberManager.FetchAmberAsync(walletAddress);
        }
        catch (System.Exception e)
        {
            Debug.Log("[Fetch Matic ERC20] Error" + e.Message);
        }
    }
    
    public async Task<string> GetPolBalance()
    {
        try
        {
            // Get the smart wallet
            var wallet = ThirdwebManager.Instance.GetActiveWallet();

            // Get the balance of the connected account
            var balance = await wallet.GetBalance(137);
            
            // Display the balance in eth (or other native token symbol for non mainnet networks)
            return balance.ToString().ToEth(2, true);
        }
        catch (System.Exception e)
        {
            Debug.Log("[Fetch Matic ERC20] Error" + e.Message);
        }

        return null;
    }
}
