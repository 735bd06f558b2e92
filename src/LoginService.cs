/*
 * Wraps the backend's account endpoints in static async calls. Each call builds a JSON POST, or an
 * authorized DELETE for account deletion, against the API base URL of the current environment.
 * Every public method follows the same path: build the request through one of the two private
 * builders, await it, then copy the HTTP status and the parsed envelope fields into a new
 * ApiResponse. If the body cannot be parsed, the method logs the error and sets a fixed error key,
 * so parse failures reach the caller as a response object rather than an exception. No state is
 * kept between calls.
 */
using System.Text;
using System.Threading.Tasks;
using Thirdweb.Examples.Scripts.Utils.API;
using UnityEngine;
using UnityEngine.Networking;
using Model;

public static class LoginService
{
    // Async function to send register code
    public static async Task<ApiResponse<StatusResponse>> RegisterUserAsync(string email, string password, string referrerId)
    {
        string url = $"{EnvironmentManager.Current.apiUrl}/register";
        // JsonUtility serializes the request model's fields, so the JSON key names follow the
        // field names email, password and referrerId.
        string jsonData = JsonUtility.ToJson(new RegisterRequest { email = email, password = password, referrerId = referrerId });
        using UnityWebRequest request = CreatePostRequest(url, jsonData);
        // The using declaration disposes the request when the method returns, so everything needed
        // from it is copied into the response before then.
        await request.SendWebRequest();

        // Manually parse the response based on HTTP status code
        var response = new ApiResponse<StatusResponse>
        {
            statusCode = (int)request.responseCode
        };

        // Try Parse the JSON response
        try
        {
            // The body is parsed as the same ApiResponse shape the method returns, and its fields
            // are then copied across one by one. This keeps statusCode from the HTTP layer instead
            // of from the body.
            var parsed = JsonUtility.FromJson<ApiResponse<StatusResponse>>(request.downloadHandler.text);
            response.payload = parsed.payload;
            response.error = parsed.error;
            response.success = parsed.success;
            response.message = parsed.message;
        }
        catch (System.Exception ex)
        {
            // Only the exception message is logged. The raw body is not included.
            Debug.LogError($"[VerifySendCodeAsync] Failed to parse JSON: {ex.Message}");
            // In this case payload, success and message keep their default values, and this key
            // marks the failure for the caller.
            response.error = "player-notification-server-error";
        }

        return response;
    }

    // Async function to verify pin code
    public static async Task<ApiResponse<StatusResponse>> VerifyPinCodeAsync(string email, string password, string code)
    {
        // Takes the same email and password as registration along with the code, all sent in one
        // JSON body.
        string url = $"{EnvironmentManager.Current.apiUrl}/verify-code";
        string jsonData = JsonUtility.ToJson(new VerifyCodeRequest { email = email, password = password, code = code });
        using UnityWebRequest request = CreatePostRequest(url, jsonData);
        await request.SendWebRequest();

        // Manually parse the response based on HTTP status code
        var response = new ApiResponse<StatusResponse>
        {
            statusCode = (int)request.responseCode
        };

        // Try Parse the JSON response
        try
        {
            var parsed = JsonUtility.FromJson<ApiResponse<StatusResponse>>(request.downloadHandler.text);
            response.payload = parsed.payload;
            response.error = parsed.error;
            response.success = parsed.success;
            response.message = parsed.message;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[VerifyPinCodeAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-server-error";
        }

        return response;
    }

    // Async function to request password reset
    public static async Task<ApiResponse<StatusResponse>> RequestPasswordResetAsync(string email)
    {
        string url = $"{EnvironmentManager.Current.apiUrl}/request-password-reset";
        // The body holds only the email. The code that comes back from this step is later passed
        // to ResetPasswordAsync.
        string jsonData = JsonUtility.ToJson(new EmailRequest { email = email });
        using UnityWebRequest request = CreatePostRequest(url, jsonData);
        await request.SendWebRequest();

        // Manually parse the response based on HTTP status code
        var response = new ApiResponse<StatusResponse>
        {
            statusCode = (int)request.responseCode
        };

        // Try Parse the JSON response
        try
        {
            var parsed = JsonUtility.FromJson<ApiResponse<StatusResponse>>(request.downloadHandler.text);
            response.payload = parsed.payload;
            response.error = parsed.error;
            response.success = parsed.success;
            response.message = parsed.message;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[PasswordRequestResetAsync] Failed to parse JSON: {ex.Message}");
            // The error key for this step is specific to reset-code requests, unlike the generic
            // key used by registration and verification.
            response.error = "player-notification-reset-code-failed";
        }

        return response;
    }

    // Async function to finish action by resetting password
    public static async Task<ApiResponse<StatusResponse>> ResetPasswordAsync(string email, string password, string code)
    {
        string url = $"{EnvironmentManager.Current.apiUrl}/reset-password";
        // Finishes the reset flow by sending the email, the new password and the code together.
        string jsonData = JsonUtility.ToJson(new PasswordResetRequest { email = email, password = password, code = code });
        using UnityWebRequest request = CreatePostRequest(url, jsonData);
        await request.SendWebRequest();

        // Manually parse the response based on HTTP status code
        var response = new ApiResponse<StatusResponse>
        {
            statusCode = (int)request.responseCode
        };

        // Try Parse the JSON response
        try
        {
            var parsed = JsonUtility.FromJson<ApiResponse<StatusResponse>>(request.downloadHandler.text);
            response.payload = parsed.payload;
            response.error = parsed.error;
            response.success = parsed.success;
            response.message = parsed.message;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[PasswordResetAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-reset-failed";
        }

        return response;
    }

    // Async function to delete account
    public static async Task<ApiResponse<StatusResponse>> DeleteAccountAsync(string accessToken)
    {
        // This is the only call that authenticates with a header rather than with credentials in
        // the body.
        string url = $"{EnvironmentManager.Current.apiUrl}/delete-account";
        using UnityWebRequest request = CreateDeleteRequest(url, accessToken);
        await request.SendWebRequest();

        // Manually parse the response based on HTTP status code
        var response = new ApiResponse<StatusResponse>
        {
            statusCode = (int)request.responseCode
        };

        // Try Parse the JSON response
        try
        {
            var parsed = JsonUtility.FromJson<ApiResponse<StatusResponse>>(request.downloadHandler.text);
            response.payload = parsed.payload;
            response.error = parsed.error;
            response.success = parsed.success;
            response.message = parsed.message;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[DeleteAccountAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-delete-account-failed";
        }

        return response;
    }

    // Async function to logout
    public static async Task<ApiResponse<StatusResponse>> LogoutAccountAsync(string refreshToken)
    {
        string url = $"{EnvironmentManager.Current.apiUrl}/logout";
        // Logout sends the refresh token in a JSON body, not in an Authorization header.
        string jsonData = JsonUtility.ToJson(new RefreshTokenRequest { refreshToken = refreshToken });
        using UnityWebRequest request = CreatePostRequest(url, jsonData);
        await request.SendWebRequest();

        // Manually parse the response based on HTTP status code
        var response = new ApiResponse<StatusResponse>
        {
            statusCode = (int)request.responseCode
        };

        // Try Parse the JSON response
        try
        {
            var parsed = JsonUtility.FromJson<ApiResponse<StatusResponse>>(request.downloadHandler.text);
            response.payload = parsed.payload;
            response.error = parsed.error;
            response.success = parsed.success;
            response.message = parsed.message;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[LogoutAsync] Failed to parse JSON: {ex.Message}");
            response.error = "player-notification-delete-account-failed";
        }

        return response;
    }

    #region Private Methods

    // Private function to create a POST request
    private static UnityWebRequest CreatePostRequest(string url, string jsonData)
    {
        // This constructor leaves both handlers unset, so the next lines attach them explicitly.
        UnityWebRequest request = new UnityWebRequest(url, "POST");
        // The JSON is encoded as UTF-8 bytes to match the application/json header. Non-ASCII
        // characters in an email or password are sent as multi-byte sequences.
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);
        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        // A buffer download handler is what makes downloadHandler.text readable in the public
        // methods after the request completes.
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        return request;
    }

    // Private function to create a DELETE request
    private static UnityWebRequest CreateDeleteRequest(string url, string accessToken)
    {
        // No upload handler is attached, so the DELETE goes out without a body.
        UnityWebRequest request = new UnityWebRequest(url, "DELETE");
        // A buffer is still attached here so the response JSON can be parsed in the same way as
        // for POST calls.
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        // The token is prefixed with the Bearer scheme. For example, a token abc becomes the
        // header value Bearer abc.
        request.SetRequestHeader("Authorization", "Bearer " + accessToken);
        return request;
    }

    #endregion
}
