/*
 * Asks the backend whether the client's version string matches by POSTing it as JSON to the
 * configured API's /version/check route and reading back a boolean. A failed attempt is retried,
 * up to five attempts with a one-second pause between them. Once all five fail, an exception is
 * thrown in place of a result.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Thirdweb.Examples.Scripts.Services
{
    public static class VersionService
    {
        [Serializable]
        private class VersionCheckRequest
        {
            public string version;
        }

        [Serializable]
        private class VersionCheckResponse
        {
            public bool matches;
        }

        public static async Task<bool> CheckVersionAsync(string clientVersion)
        {
            string url = $"{EnvironmentManager.Current.apiUrl}/version/check";

            var requestData = new VersionCheckRequest
            {
                version = clientVersion
            };

            string jsonData = JsonUtility.ToJson(requestData);

            // A new request is built on each pass because a UnityWebRequest can be sent only once,
            // and using disposes it at the end of the iteration. The worst case is five sends and
            // four one-second waits.
            for (int i = 1; i <= 5; i++)
            {
                using var request = CreatePostRequest(url, jsonData);
                await request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    // JsonUtility leaves matches false if the field is absent from the body.
                    var response =
                        JsonUtility.FromJson<VersionCheckResponse>(request.downloadHandler.text);
                    return response.matches;
                }

                Debug.LogWarning(
                    $"[VersionCheck] Attempt {i}/5 failed: " +
                    $"{request.error} (HTTP {(int)request.responseCode})"
                );

                // последняя попытка — больше не ждём
                if (i < 5)
                {
                    await Task.Delay(1000);
                }
            }

            // Callers must catch this, because a failed check is never reported as false.
            throw new HttpRequestException(
                "Version check failed after 5 attempts"
            );
        }

        private static UnityWebRequest CreatePostRequest(string url, string jsonData)
        {
            // The caller owns and disposes the returned request. The buffer handler is what makes
            // downloadHandler.text readable after the send.
            var request = new UnityWebRequest(url, "POST");
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SetRequestHeader("Content-Type", "application/json");
            return request;
        }
    }
}
