/*
 * Defines a settings asset per environment, created from the asset menu, holding the Sentry
 * environment, the network endpoint, Thirdweb values, service URLs, contract addresses and ABI
 * text; the environment manager exposes whichever profile is chosen.
 */
using UnityEngine;

public enum EnvType { Unity, Staging, Production }

[CreateAssetMenu(menuName = "Configs/Environment Profile")]
public class EnvironmentProfile : ScriptableObject
{
    [Header("Sentry")]
    public EnvType sentryEnvironmentName;

    [Header("Network")]
    public string   networkAddress;
    public ushort   networkPort;

    [Header("Thirdweb")]
    public string thirdwebClientId;
    public string walletEncryptionKey;

    [Header("API Url")]
    public string apiUrl;

    [Header("Addressables")]
    public string addressablesBaseUrl;

    [Header("Contracts")]
    public string battleContract;
    public string nftCastleContract;
    public string amberContract;

    [Header("Contracts ABI")]
    [TextArea(5, 20)]
    public string battleContractAbi;

    [TextArea(5, 20)]
    public string amberContractAbi;
}
