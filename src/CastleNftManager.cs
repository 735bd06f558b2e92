using System.Numerics;
using System.Threading.Tasks;
using Thirdweb;
using Thirdweb.Unity;
using UnityEngine;

// Whether the wallet holds the castle NFT (an ERC-1155 token at EnvironmentManager.Current.nftCastleContract),
// which unlocks the NFT castle skin in the castle selection.
public class CastleNftManager : MonoBehaviour
{
    public static CastleNftManager Instance;

    public bool HasNftCastle { get; private set; }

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
    }

    public async Task CheckCastleOwnershipAsync(string walletAddress, int tokenId)
    {
        HasNftCastle = false;

        var contract = await ThirdwebManager.Instance.GetContract(EnvironmentManager.Current.nftCastleContract, 137);
        var balance = await ThirdwebContract.Read<BigInteger>(contract, "balanceOf", walletAddress, new BigInteger(tokenId));

        HasNftCastle = balance > 0;
    }
}
