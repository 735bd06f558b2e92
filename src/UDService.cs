/*
 * Looks up names for wallet addresses through an operator service over HTTP. The base URL comes
 * from the OPERATOR_URL environment variable, or a local address when it is unset or empty. Both
 * lookups POST the address as JSON and return the raw response text. They fall back to the given
 * address when the request fails or the body is empty.
 */
using Mirror;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Model;

public static class UDService
{
    private static string GetOperatorUrl()
    {
        string operatorUrl = System.Environment.GetEnvironmentVariable("OPERATOR_URL");
        if (!string.IsNullOrEmpty(operatorUrl))
        {
            return operatorUrl;
        }
        return "http://localhost:3000";
    }
    /// <summary>
    /// This static initializer runs once, so changing OPERATOR_URL after the class is first used
    /// has no effect.
    /// </summary>
    private static string _operatorUrl = GetOperatorUrl();

    [Server]
    public static async Task<string> GetDomainAsync(string walletAddress)
    {
        string url = _operatorUrl + "/getDomain";

        var jsonData = JsonUtility.ToJson(new GetDomainRequest()
        {
            walletAddress = walletAddress
        });

        using UnityWebRequest request = CreatePostRequest(url, jsonData);

        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"Error fetching domain: {request.error}");
            // On a failed request, the given address is returned as is, so callers get a string
            // back rather than an exception.
            return walletAddress;
        }

        string response = request.downloadHandler.text;
        return string.IsNullOrEmpty(response) ? walletAddress : response;
    }

    [Server]
    public static async Task<string> GetWalletAsync(string walletAddress)
    {
        string url = _operatorUrl + "/getWalletAddress";

        // The wallet lookup sends the same request type as the domain lookup, with the value in
        // its walletAddress field.
        var jsonData = JsonUtility.ToJson(new GetDomainRequest()
        {
            walletAddress = walletAddress
        });

        using UnityWebRequest request = CreatePostRequest(url, jsonData);

        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"Error fetching wallet: {request.error}");
            return walletAddress;
        }

        string response = request.downloadHandler.text;
        return string.IsNullOrEmpty(response) ? walletAddress : response;
    }

    private static UnityWebRequest CreatePostRequest(string url, string jsonData)
    {
        UnityWebRequest webRequest = new UnityWebRequest(url, "POST");
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
        webRequest.downloadHandler = new DownloadHandlerBuffer();
        webRequest.SetRequestHeader("Content-Type", "application/json");
        return webRequest;
    }
}
