/*
 * Sends authenticated requests to the game backend for the signed-in player and parses the JSON
 * replies into model objects: the profile, step completion, castle skin, referral figures, game
 * history, selected castles and achievements. Each network method reads the access token from
 * PlayerPrefs and sends the request with a bearer header. POST requests are built by
 * CreateProfileRequest and the GET request by CreateGetRequest. On a 401 the method asks
 * TokenService for a new token once and retries once, and a 403 from that refresh logs the player
 * out. Other failures go to ParseAndLogError, which shows a notification. The methods that return
 * a profile also store it in a static cache, which GetCachedProfile reads without a network call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Thirdweb;
using Thirdweb.Unity;
using UnityEngine;
using UnityEngine.Networking;

using Thirdweb.Examples.Scripts.Utils.API;
using Model;

/// <summary>
/// Static class, so its only state is the two static fields below. Every caller and every
/// overlapping async call shares them.
/// </summary>
public static class ProfileService
{
    // Profile cache
    private static ProfileResponse _cachedProfile;
    /// <summary>
    /// Set from the active wallet at the start of GetProfileAsync and CompleteStepAsync, then read
    /// later in the same method.
    /// </summary>
    private static string _address;
    /// <summary>
    /// Returns the player's profile or null. The cache is set to null when the token or the address
    /// is missing, and set to the parsed profile on success. On a failure that is not a 401, the
    /// cache is left as it was.
    /// </summary>
    public static async Task<ProfileResponse> GetProfileAsync()
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);
        // The address is awaited before the token check, so the wallet lookup runs even when no
        // token is stored.
        _address = await ThirdwebManager.Instance.GetActiveWallet().GetAddress();

        // Clearing the cache here makes GetCachedProfile return null once the stored token is
        // gone.
        if (string.IsNullOrEmpty(accessToken))
        {
            _cachedProfile = null;
            return null;
        }

        if (string.IsNullOrEmpty(_address))
        {
            _cachedProfile = null;
            Debug.LogError("Wallet address is not set.");
            return null;
        }

        string url = EnvironmentManager.Current.apiUrl + "/user/profile";
        // The address is lowercased before it is sent, so a mixed-case "0xAbC" goes out as
        // "0xabc".
        var requestData = new ProfileRequest { walletAddress = _address.ToLower() };
        string jsonData = JsonUtility.ToJson(requestData);

        // `using var` disposes the request when the method returns, on every return path below.
        using var request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        // Anything other than Success covers both connection failures and HTTP error statuses.
        // Only the status code decides which branch runs next.
        if (request.result != UnityWebRequest.Result.Success)
        {
            // A 401 leads to exactly one refresh and one retry. There is no loop, so a second 401
            // ends in the failure branch of the retry.
            if (request.responseCode == 401)
            {
                // The refresh token is read from PlayerPrefs at this point, not when the method
                // started.
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                // An empty new access token means the refresh failed. Only a 403 from the refresh
                // logs the player out. Any other refresh status returns null and keeps the
                // session.
                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User must re-login
                    return null;
                }

                // The retry sends the same JSON body with the freshly issued token, passed in
                // directly instead of being read back from PlayerPrefs.
                using var retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                // A failed retry, even another 401, is only written to the log. ParseAndLogError
                // is not called, so the player sees no notification.
                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error retrieving profile after token refresh: " + retryRequest.error);
                    return null;
                }

                // The body is expected to hold the profile under a "profile" field. The `?.` gives
                // null when parsing yields no wrapper object.
                var parsedRetry = JsonUtility.FromJson<ProfileWrapper>(
                    retryRequest.downloadHandler.text);
                
                _cachedProfile = parsedRetry?.profile;
                return parsedRetry?.profile;
            }
            else
            {
                // Any non-401 failure, such as a 429, a 5xx or a connection error, is reported to
                // the player through ParseAndLogError.
                ParseAndLogError(request);
                return null;
            }
        }

        // On success, the cache and the return value come from the same parsed object, so they
        // always match.
        var parsed = JsonUtility.FromJson<ProfileWrapper>(request.downloadHandler.text);
        _cachedProfile = parsed?.profile;
        return parsed?.profile;
    }

    /// <summary>
    /// Marks a named step as completed and returns the updated profile. Unlike GetProfileAsync, a
    /// missing token or address returns null without clearing the cache. The address is fetched and
    /// checked but is not sent in the body.
    /// </summary>
    public static async Task<ProfileResponse> CompleteStepAsync(string step)
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);
        _address = await ThirdwebManager.Instance.GetActiveWallet().GetAddress();

        if (string.IsNullOrEmpty(accessToken))
            return null;
        
        if (string.IsNullOrEmpty(_address))
        {
            Debug.LogError("Wallet address is not set.");
            return null;
        }

        string url = EnvironmentManager.Current.apiUrl + "/user/complete-step";
        // The body carries only the step name. The server works out the user from the bearer
        // token.
        var updateTokenRequest = new UpdateTokenRequest { step = step };
        string jsonData = JsonUtility.ToJson(updateTokenRequest);

        using UnityWebRequest request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                // Access token expired, refresh and retry 
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User must re-login
                    return null;
                }

                using UnityWebRequest retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error completing step after token refresh: " + retryRequest.error);
                    return null;
                }

                var parsedRetry = JsonUtility.FromJson<ProfileWrapper>(
                    retryRequest.downloadHandler.text);
                
                // A successful retry replaces the cache with the profile the server returns after
                // the step update.
                _cachedProfile = parsedRetry?.profile;
                return parsedRetry?.profile;
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        var parsed = JsonUtility.FromJson<ProfileWrapper>(request.downloadHandler.text);
        // The server replies with the whole profile, so the cache stays current without a separate
        // GetProfileAsync call.
        _cachedProfile = parsed?.profile;
        return parsed?.profile;
    }
    
    /// <summary>
    /// Stores the chosen castle skin and returns the updated profile. There is no wallet lookup,
    /// and the integer is sent as given with no range check here.
    /// </summary>
    public static async Task<ProfileResponse> SetCastleSkinAsync(int selectedCastle)
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);

        if (string.IsNullOrEmpty(accessToken))
            return null;

        string url = EnvironmentManager.Current.apiUrl + "/user/profile/castle";
        var castleSkinRequest = new CastleSkinRequest { selectedCastle = selectedCastle };
        string jsonData = JsonUtility.ToJson(castleSkinRequest);

        using UnityWebRequest request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                // Same refresh handling as in the profile methods. A 403 logs out, and any other
                // empty-token result just returns null.
                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User must re-login
                    return null;
                }

                using UnityWebRequest retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error setting castle skin after token refresh: " + retryRequest.error);
                    return null;
                }

                var parsedRetry = JsonUtility.FromJson<ProfileWrapper>(
                    retryRequest.downloadHandler.text);
                
                _cachedProfile = parsedRetry?.profile;
                return parsedRetry?.profile;
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        var parsed = JsonUtility.FromJson<ProfileWrapper>(request.downloadHandler.text);
        // A successful skin change also refreshes the cached profile.
        _cachedProfile = parsed?.profile;
        return parsed?.profile;
    }
    
        /// <summary>
        /// Fetches referral stats with a body serialized from a ReferralStatsRequest. The result is
        /// returned but not cached.
        /// </summary>
        public static async Task<ReferralStatsResponse> GetReferralStatsAsync()
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);

        if (string.IsNullOrEmpty(accessToken))
            return null;

        string url = EnvironmentManager.Current.apiUrl + "/user/referrals";
        var requestData = new ReferralStatsRequest();
        string jsonData = JsonUtility.ToJson(requestData);

        using UnityWebRequest request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                // Refresh token
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User session expired
                    return null;
                }

                // Retry with new token
                using UnityWebRequest retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error completing to get referral stats games after token refresh: " + retryRequest.error);
                    return null;
                }

                // The retry response is parsed straight into ReferralStatsResponse, with no
                // wrapper object.
                return JsonUtility.FromJson<ReferralStatsResponse>(retryRequest.downloadHandler.text);
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        return JsonUtility.FromJson<ReferralStatsResponse>(request.downloadHandler.text);
    }

    /// <summary>
    /// Has the same structure as GetReferralStatsAsync and reuses the same request type, but calls
    /// a different endpoint and parses a different response type.
    /// </summary>
    public static async Task<ReferralStatisticsResponse> GetReferralsStatisticsAsync()
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);

        if (string.IsNullOrEmpty(accessToken))
            return null;

        string url = EnvironmentManager.Current.apiUrl + "/user/referrals-statistics";
        var requestData = new ReferralStatsRequest();
        string jsonData = JsonUtility.ToJson(requestData);

        using UnityWebRequest request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                // Refresh token
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User session expired
                    return null;
                }

                // Retry with new token
                using UnityWebRequest retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    // As in the other methods, a failed retry only writes to the log and returns
                    // null.
                    Debug.LogError("Error to get referral stats after token refresh: " + retryRequest.error);
                    return null;
                }

                return JsonUtility.FromJson<ReferralStatisticsResponse>(retryRequest.downloadHandler.text);
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        return JsonUtility.FromJson<ReferralStatisticsResponse>(request.downloadHandler.text);
    }

    /// <summary>
    /// Requests the player's game history. walletName, pageSize and matchType are sent in the body
    /// as given, so the default matchType goes out as an empty string, and pageSize is not checked
    /// here.
    /// </summary>
    public static async Task<GamesHistoryResponse> GetGamesHistoryAsync(string walletName, int pageSize, string matchType = "")
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);

        if (string.IsNullOrEmpty(accessToken))
            return null;

        string url = EnvironmentManager.Current.apiUrl + "/user/history-games";
        // walletName is not lowercased here, unlike the wallet values sent by GetProfileAsync and
        // GetSelectedCastlesAsync.
        var requestData = new GamesHistoryRequest { walletName = walletName, pageSize = pageSize, matchType = matchType };
        string jsonData = JsonUtility.ToJson(requestData);

        using UnityWebRequest request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                // Refresh token
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User session expired
                    return null;
                }

                // Retry with new token
                using UnityWebRequest retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error completing to get history games after token refresh: " + retryRequest.error);
                    return null;
                }

                return JsonUtility.FromJson<GamesHistoryResponse>(retryRequest.downloadHandler.text);
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        return JsonUtility.FromJson<GamesHistoryResponse>(request.downloadHandler.text);
    }

    /// <summary>
    /// Gets the castle skins of both players. Without a token it returns a -1/-1 object instead of
    /// null, but the failure paths below return null, so callers must handle both cases.
    /// </summary>
    public static async Task<SelectedCastlesResponse> GetSelectedCastlesAsync(string playerWallet, string opponentWallet)
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);

        if (string.IsNullOrEmpty(accessToken))
            return new SelectedCastlesResponse { playerCastle = -1, opponentCastle = -1};

        string url = EnvironmentManager.Current.apiUrl + "/user/get-selected-castles";
        // Both wallets are lowercased before sending. A null argument throws here, before any
        // request is made.
        var requestData = new SelectedCastlesRequest { playerWallet = playerWallet.ToLower(), opponentWallet = opponentWallet.ToLower() };
        string jsonData = JsonUtility.ToJson(requestData);

        using UnityWebRequest request = CreateProfileRequest(url, jsonData, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                // Refresh token
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User session expired
                    return null;
                }

                // Retry with new token
                using UnityWebRequest retryRequest = CreateProfileRequest(url, jsonData, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error retrieving selected castles after token refresh: " + retryRequest.error);
                    return null;
                }

                // The response is parsed directly into SelectedCastlesResponse. No cache is
                // involved.
                return JsonUtility.FromJson<SelectedCastlesResponse>(retryRequest.downloadHandler.text);
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        return JsonUtility.FromJson<SelectedCastlesResponse>(request.downloadHandler.text);
    }

    /// <summary>
    /// Fetches achievements of one type with a GET request. With the default, the URL ends in
    /// "/user/achievements?type=standard". The type value is appended without URL escaping.
    /// </summary>
    public static async Task<List<AchievementDTO>> GetAchievementsAsync(string type = "standard")
    {
        string accessToken = PlayerPrefs.GetString("access_token", null);
        if (string.IsNullOrEmpty(accessToken))
            return null;

        // Because type is appended as it stands, a value containing '&' or spaces would change the
        // query string.
        string url = EnvironmentManager.Current.apiUrl + "/user/achievements?type=" + type;

        // Create GET request
        using UnityWebRequest request = CreateGetRequest(url, accessToken);
        await request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            if (request.responseCode == 401)
            {
                // Refresh token
                var refreshResponse = await TokenService.RefreshAccessTokenAsync(
                    PlayerPrefs.GetString("refresh_token", null));

                if (string.IsNullOrEmpty(refreshResponse.payload.accessToken))
                {
                    if (refreshResponse.statusCode == 403) 
                    {
                        LoginWalletManager.Instance.Logout();
                    }

                    // User session expired
                    return null;
                }

                // Retry with new token
                using UnityWebRequest retryRequest = CreateGetRequest(url, refreshResponse.payload.accessToken);
                await retryRequest.SendWebRequest();

                if (retryRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[ProfileSvc] achievements retry failed: " + retryRequest.error);
                    return null;
                }

                // The list is expected under an "achievements" field of the wrapper. A missing
                // wrapper gives null, not an empty list.
                var parsedRetry = JsonUtility.FromJson<AchievementsWrapper>(
                    retryRequest.downloadHandler.text);
                return parsedRetry?.achievements;
            }
            else
            {
                ParseAndLogError(request);
                return null;
            }
        }

        var parsed = JsonUtility.FromJson<AchievementsWrapper>(
            request.downloadHandler.text);
        return parsed?.achievements;
    }

    /// <summary>
    /// Turns a failed request into a notification for the player. A 429 shows a localized message
    /// and returns before the body is read. Otherwise the body's "error" field is shown if it
    /// parses, or request.error as the fallback.
    /// </summary>
    private static void ParseAndLogError(UnityWebRequest request)
    {
        if (request.responseCode == 429)
        {
            NotificationManager.ShowNotification(LocalizationManager.Instance.GetLocalizedValue("player-notification-many-requests"));
            return;
        }

        // For connection failures the body is usually empty, which leads to the final else branch
        // below.
        string errorText = request.downloadHandler.text;
        // Try to parse the error from the JSON body
        if (!string.IsNullOrEmpty(errorText))
        {
            ErrorResponse errorResponse = null;
            // Only ArgumentException is caught, so any other exception from parsing passes up to
            // the calling method.
            try { errorResponse = JsonUtility.FromJson<ErrorResponse>(errorText); }
            catch (ArgumentException) { } // not JSON, e.g. a gateway's HTML page
            // A JSON body with no "error" field, or an empty one, falls back to the transport
            // error text, just like a body that is not JSON.
            if (errorResponse != null && !string.IsNullOrEmpty(errorResponse.error))
            {
                NotificationManager.ShowNotification("Server error: " + errorResponse.error);
            }
            else
            {
                NotificationManager.ShowNotification("Server error: " + request.error);
            }
        }
        else
        {
            NotificationManager.ShowNotification("Server error: " + request.error);
        }
    }

    /// <summary>
    /// Builds every POST request in this class, not just the profile one. The body is UTF-8 JSON,
    /// the reply is buffered for downloadHandler.text, and the token goes in a bearer header. The
    /// caller owns the request and must dispose it, which the `using` declarations do.
    /// </summary>
    private static UnityWebRequest CreateProfileRequest(string url, string jsonData, string token)
    {
        var request = new UnityWebRequest(url, "POST");
        var bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", "Bearer " + token);
        return request;
    }
    
    /// <summary>
    /// Builds the GET request with the same bearer header as CreateProfileRequest and a buffered
    /// download handler, so the reply can be read through downloadHandler.text.
    /// </summary>
    private static UnityWebRequest CreateGetRequest(string url, string token)
    {
        var request = UnityWebRequest.Get(url);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Authorization", "Bearer " + token);
        return request;
    }
    
    // Profile cache
    public static ProfileResponse GetCachedProfile() => _cachedProfile;
    /// <summary>
    /// Clears only the cached profile. Tokens in PlayerPrefs and the stored address are left as
    /// they are.
    /// </summary>
    public static void ClearCachedProfile() => _cachedProfile = null;

}
