// Tokens of the sign-in stand-in, "<appId>@<domain>.<expiry>.<signature>", signed with the tenant file's
// tokenKey, so that the Exchange Online stand-in can tell which app a token was issued to.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

static class Token
{
    public static string Issue(JsonElement tenant, string subject, DateTimeOffset expires)
    {
        string payload = subject + "." + expires.ToUnixTimeSeconds();
        return payload + "." + Sign(tenant, payload);
    }

    /// <summary>The subject the token was issued to, or null for a forged, altered or expired token.</summary>
    public static string Verify(JsonElement tenant, string token)
    {
        int signature = token.LastIndexOf('.'), expiry = signature > 0 ? token.LastIndexOf('.', signature - 1) : -1;
        if (expiry < 0 || token.Substring(signature + 1) != Sign(tenant, token.Substring(0, signature)))
            return null;
        long seconds = long.Parse(token.Substring(expiry + 1, signature - expiry - 1));
        return DateTimeOffset.FromUnixTimeSeconds(seconds) > DateTimeOffset.UtcNow ? token.Substring(0, expiry) : null;
    }

    static string Sign(JsonElement tenant, string payload) =>
        Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(tenant.GetProperty("tokenKey").GetString()), Encoding.UTF8.GetBytes(payload)));
}
