/*
 * Wraps the game's HTTP calls to two backends: one base URL serves match ending, push
 * notifications and the game list, the other serves metrics and achievements. Both base URLs are
 * resolved once, on first use of the class, from environment variables with localhost fallbacks.
 * Each POST builds its JSON body with JsonUtility or Json.NET and passes it through
 * CreatePostRequest. Each method then awaits the request, logs the outcome, and returns a flag,
 * data or nothing.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Model;

public static class OperatorService
{
    /// <summary>
    /// Static initializers run once per app domain, so changing OPERATOR_URL after the class is
    /// first touched has no effect; an empty value counts as unset and falls back to port 3000.
    /// </summary>
    private static readonly string OperatorUrl = GetOperatorUrl();
    private static readonly string DatabaseUrl = GetDatabaseUrl();

    private static string GetOperatorUrl()
    {
        string operatorUrl = System.Environment.GetEnvironmentVariable("OPERATOR_URL");
        if (!string.IsNullOrEmpty(operatorUrl))
        {
            return operatorUrl;
        }
        else
        {
            return "http://localhost:3000";
        }
    }

    private static string GetDatabaseUrl()
    {
        // Callers append paths such as "/metrics" directly, so a DATABASE_URL value must carry its
        // own path prefix, as the fallback's "/api" does.
        string dbUrl = System.Environment.GetEnvironmentVariable("DATABASE_URL");
        if (!string.IsNullOrEmpty(dbUrl))
        {
            return dbUrl;
        }
        else
        {
            return "http://localhost:3100/api";
        }
    }

    /// <summary>
    /// Returns false for any non-success result (connection, protocol or data processing error) and
    /// true otherwise, so callers can gate follow-up steps on the match being recorded.
    /// </summary>
    public static async Task<bool> SendEndGameRequest(int gameId, string winnerAddress)
    {
        string url = OperatorUrl + "/endGame";
        string jsonData = JsonUtility.ToJson(new GameDataRequest
        {
            gameId = gameId,
            winner = winnerAddress,
        });
        using UnityWebRequest request = CreatePostRequest(url, jsonData);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"/endGame Error finished match {gameId}: " + request.error);
            return false;
        }
        else
        {
            Debug.Log($"Crypto Match {gameId} successfully finished. " + request.downloadHandler.text);
            return true;
        }
    }

    /// <summary>
    /// Being async void, callers cannot await this or observe its result; success or failure shows
    /// up only in the log.
    /// </summary>
    public static async void SendPushNotificationRequest(string token, string message)
    {
        string url = OperatorUrl + "/push";
        string json = JsonUtility.ToJson(new PushDataRequest
        {
            token = token,
            message = message,
        });
        using UnityWebRequest request = CreatePostRequest(url, json);
        await request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("/push Success: " + request.downloadHandler.text);
        }
        else
        {
            Debug.LogError("/push Error: " + request.error);
        }
    }

    public static async void SendMatchMetricsRequest(string walletAddress, IReadOnlyDictionary<string, long> metrics)
    {
        string url = DatabaseUrl + "/metrics";
        // Json.NET is used because JsonUtility cannot serialize dictionaries or anonymous types;
        // the anonymous property names become keys, giving
        // {"walletAddress":"0xabc","metrics":{"kills":3}}.
        string json = JsonConvert.SerializeObject(new { walletAddress, metrics });
        using UnityWebRequest request = CreatePostRequest(url, json);
        await request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("/metrics Success: " + request.downloadHandler.text);
        }
        else
        {
            Debug.LogError("/metrics Error: " + request.error);
        }
    }

    public static async Task<List<PlayerAchievementInfo>> GetPlayerAchievementsAsync(string walletAddress)
    {
        using UnityWebRequest request = UnityWebRequest.Get(DatabaseUrl + "/achievements?walletAddress=" + walletAddress);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("/achievements Error: " + request.error);
            // Failure yields an empty list instead of null, so callers can iterate without a null
            // check.
            return new List<PlayerAchievementInfo>();
        }
        // JsonUtility needs an object at the top level, so the body is read through a wrapper
        // shaped like {"achievements":[...]}.
        return JsonUtility.FromJson<AchievementListWrapper>(request.downloadHandler.text).achievements;
    }

    /// <summary>
    /// Targets the topic endpoint with only a message and no device token; its log lines share the
    /// "/push" prefix with the per-token call.
    /// </summary>
    public static async void SendPushNotificationGameAlertRequest(string message)
    {
        string url = OperatorUrl + "/push/topic";
        string json = JsonUtility.ToJson(new PushGameDataRequest
        {
            message = message,
        });
        using UnityWebRequest request = CreatePostRequest(url, json);
        await request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("/push Success: " + request.downloadHandler.text);
        }
        else
        {
            Debug.LogError("/push Error: " + request.error);
        }
    }

    public static async Task<string> GetGamesAsync()
    {
        using UnityWebRequest request = UnityWebRequest.Get(OperatorUrl + "/games");
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("/games Error: " + request.error);
            // Null signals failure; on success the raw JSON text is handed back for the caller to
            // parse.
            return null;
        }
        return request.downloadHandler.text;
    }

    /// <summary>
    /// The body is the UTF-8 bytes of the JSON string. The buffer handler lets callers read
    /// downloadHandler.text, and the Content-Type header marks the body as JSON. The caller owns
    /// the returned request and disposes it through its using declaration.
    /// </summary>
    private static UnityWebRequest CreatePostRequest(string url, string jsonData)
    {
        UnityWebRequest request = new UnityWebRequest(url, "POST");
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        return request;
    }

    [System.Serializable]
    private struct AllowedResponse
    {
        public bool allowed;
    }
}
