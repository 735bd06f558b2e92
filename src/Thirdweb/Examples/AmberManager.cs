/*
 * Reads a wallet's token balance from a contract's balanceOf, scales it down by 10^18, and shows a
 * short figure while keeping the exact value for GetAmberBalance. The first instance to wake
 * becomes the shared Instance. The stats panel stays hidden until a read succeeds, and is hidden
 * again on a failed read or on CleanAmber.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using UnityEngine;
using Thirdweb;
using Thirdweb.Unity;
using TMPro;

namespace Thirdweb.Examples
{
    public class AmberManager : MonoBehaviour
    {
        public static AmberManager Instance;

        [SerializeField] private TextMeshProUGUI amberCoin;
        [SerializeField] private GameObject amberStats;
        private decimal _cleanAmber;

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
            amberStats.SetActive(false);
        }

        public async Task FetchAmberAsync(string address)
        {
            try
            {
                var contract = ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.amberContract, 137, EnvironmentManager.Current.amberContractAbi);

                // The raw integer is cast to decimal before dividing, so fractions survive; e.g.
                // 2500000000000000000 becomes 2.5.
                var balance = (decimal)await ThirdwebContract.Read<BigInteger>(await contract, "balanceOf", address) / (decimal)Math.Pow(10, 18);

                amberCoin.text = FormatBalance(balance);
                    
                // Stored only on success, so after a failed read or CleanAmber, GetAmberBalance
                // still returns the last good value.
                _cleanAmber = balance;
                    
                amberStats.SetActive(true);
            }
            catch (Exception e)
            {
                amberStats.SetActive(false);
                Debug.Log("[Fetch ERC20] Error" + e.Message);
            }
        }
        
        private static string FormatBalance(decimal balance)
        {
            // Thresholds are checked in order: 999.999 prints "1000", 1234.5 prints "1.2K" and
            // 2500000 prints "2.5M".
            return balance switch
            {
                < 1000 => balance.ToString("0.##"),
                < 1000000 => $"{balance / 1000:0.#}K",
                _ => $"{balance / 1000000:0.#}M"
            };
        }

        public decimal GetAmberBalance()
        {
            return _cleanAmber;
        }

        public void CleanAmber()
        {
            amberStats.SetActive(false);
        }
    }
}
