/*
 * Data shapes for API replies. ApiResponse wraps a typed payload with error, success and message
 * strings and a status code, and each Has flag is true only for a non-null, non-empty string. The
 * other classes hold a status flag or tokens.
 */
using System;

namespace Thirdweb.Examples.Scripts.Utils.API
{
    [Serializable]
    public class ApiResponse<T>
    {
        public T payload;
        public string error;
        public string success;
        public string message;
        public int statusCode;

        public bool HasError => !string.IsNullOrEmpty(error);
        public bool HasSuccess => !string.IsNullOrEmpty(success);
        public bool HasMessage => !string.IsNullOrEmpty(message);
    }

    [Serializable]
    public class StatusResponse
    {
        public bool status;
    }

    [Serializable]
    public class Tokens
    {
        public string accessToken;
        public string refreshToken;
    }

    [Serializable]
    public class VerificationToken
    {
        public string accessToken;
    }
}
