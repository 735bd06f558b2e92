/*
 * Wraps three login-related POST calls to the backend at EnvironmentManager.Current.apiUrl:
 * sign-in by email and password, access-token verification, and token refresh. Each call
 * serialises a small request object to JSON, sends it through CreatePostRequest and copies the
 * parsed reply into a fresh ApiResponse that carries the HTTP status code. A parse failure is
 * logged and turned into a fixed error key instead of an exception, so callers check success,
 * error and statusCode.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Thirdweb.Examples.Scripts.Utils.API;
using UnityEngine;
using UnityEngine.Networking;
using Model;

public static class TokenService
{
    public static async Task<ApiResponse<Tokens>> GetTokenFromServerAsync(string email, string password)
    {
        // endpoint URL
        string url = EnvironmentManager.Current.apiUrl + "/login";

        // JSON body
        var jsonData = JsonUtility.ToJson(new LoginRequest()
        {
            email = email,
            password = password
        });

        using UnityWebRequest request = CreatePostRequest(url, jsonData);

        // Awaiting yields until the request completes; the using declaration above disposes the
        // request only when the method returns, after the reply text has been read.
        await request.SendWebRequest();

        // Create a response object
        var response = new ApiResponse<Tokens>
        {
            statusCode = (int)request.responseCode
        };

        // statusCode is set before parsing, so it survives a parse failure; a body that is not
        // valid JSON makes JsonUtility throw and lands in the catch.
        try
        {
            // Parse the response into an ApiResponse<Tokens>
            var jsonResponse = JsonUtility.FromJson<ApiResponse<Tokens>>(request.downloadHandler.text);
            // Assign the parsed data to the response object
            response.payload = jsonResponse.payload;
            response.error = jsonResponse.error;
            response.success = jsonResponse.success;
            response.message = jsonResponse.message;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[VerifyAccessTokenAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-server-error";
        }

        // Return the formatted response
        return response;
    }

    /// <summary>
    /// Sends the access token to the verification-token endpoint; parsing and error handling follow
    /// the same steps as the login call.
    /// </summary>
    public static async Task<ApiResponse<VerificationToken>> VerifyAccessTokenAsync(string accessToken)
    {
        // endpoint URL
        string url = EnvironmentManager.Current.apiUrl + "/verification-token";

        // JSON body
        var jsonData = JsonUtility.ToJson(new AccessTokenRequest()
        {
            accessToken = accessToken
        });

        using UnityWebRequest request = CreatePostRequest(url, jsonData);

        await request.SendWebRequest();

        // Create a response object
        var response = new ApiResponse<VerificationToken>
        {
            statusCode = (int)request.responseCode
        };

        try
        {
            // Parse the response into an ApiResponse<VerificationToken>
            var jsonResponse = JsonUtility.FromJson<ApiResponse<VerificationToken>>(request.downloadHandler.text);
            // Assign the parsed data to the response object
            response.payload = jsonResponse.payload;
            response.error = jsonResponse.error;
            response.success = jsonResponse.success;
            response.message = jsonResponse.message;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[VerifyAccessTokenAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-server-error";
        }

        // Return the formatted response
        return response;
    }

    /// <summary>
    /// Exchanges a refresh token at the refresh-token endpoint and, when parsing succeeds, stores
    /// the new access token under the access_token PlayerPrefs key.
    /// </summary>
    public static async Task<ApiResponse<VerificationToken>> RefreshAccessTokenAsync(string refreshToken)
    {
        // endpoint URL
        string url = EnvironmentManager.Current.apiUrl + "/refresh-token";

        // JSON body
        var jsonData = JsonUtility.ToJson(new RefreshTokenRequest()
        {
            refreshToken = refreshToken
        });

        using UnityWebRequest request = CreatePostRequest(url, jsonData);

        await request.SendWebRequest();

        // Create a response object
        var response = new ApiResponse<VerificationToken>
        {
            statusCode = (int)request.responseCode
        };

        // The token is stored inside the try, so a parse failure leaves any previously saved token
        // in place.
        try
        {
            // Parse the response into an ApiResponse<VerificationToken>
            var jsonResponse = JsonUtility.FromJson<ApiResponse<VerificationToken>>(request.downloadHandler.text);
            // Assign the parsed data to the response object
            response.payload = jsonResponse.payload;
            response.error = jsonResponse.error;
            response.success = jsonResponse.success;
            response.message = jsonResponse.message;

            // Save the new access token to PlayerPrefs
            PlayerPrefs.SetString("access_token", jsonResponse.payload.accessToken);
            // Save writes the stored token to disk now instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[VerifyAccessTokenAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-server-error";
        }

        // Return the formatted response
        return response;
    }

    /// <summary>
    /// Builds an unsent POST request with a UTF-8 JSON body and a buffered download handler, which
    /// makes downloadHandler.text readable once the send completes.
    /// </summary>
    private static UnityWebRequest CreatePostRequest(string url, string jsonData)
    {
        UnityWebRequest webRequest = new UnityWebRequest(url, "POST");
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);
        webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
        webRequest.downloadHandler = new DownloadHandlerBuffer();
        webRequest.SetRequestHeader("Content-Type", "application/json");
        return webRequest;
    }
}
