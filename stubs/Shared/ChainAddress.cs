// Stand-in helper, shared by the back-end stand-in (stubs/Backend) and the Thirdweb stand-in: the in-app wallet
// address of an account, derived from its user id the same way on both sides, and the user id carried by the
// back end's verification token. That token is JWT-like: base64url(header).base64url(payload).base64url(HMAC),
// payload = {"sub":"<user id>","typ":"wallet","exp":<unix seconds>}; only the back end can check the HMAC, this
// helper reads the sub.
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn
{
    public static class ChainAddress
    {
        // "0x" + the first 20 bytes of SHA-256("user:" + id), lowercase hex.
        public static string FromUserId(string userId)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("user:" + userId));
            return "0x" + Convert.ToHexString(hash, 0, 20).ToLowerInvariant();
        }

        // The sub of a token of the form above, or null when the token is not of that form.
        public static string UserIdFromToken(string token)
        {
            string[] parts = token?.Split('.');
            if (parts == null || parts.Length != 3)
                return null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])))
                {
                    return doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("sub", out JsonElement sub)
                        && sub.ValueKind == JsonValueKind.String ? sub.GetString() : null;
                }
            }
            catch (FormatException) { return null; }
            catch (JsonException) { return null; }
        }

        // The wallet address of the account a verification token was issued for, or null.
        public static string FromToken(string token)
        {
            string id = UserIdFromToken(token);
            return string.IsNullOrEmpty(id) ? null : FromUserId(id);
        }
    }
}
