/*
 * Verify splits the token, decodes its header, payload and signature, and then tests expiry and
 * not-before with a clock-skew allowance. After that it checks the machine, app and licence-key
 * claims. It returns at the first check that fails, with a reason, and every return carries false.
 */
using System;
using System.Text;
using System.Text.Json;

namespace AutoBak2.LiSeClient;

/// <summary>
/// Checks a licence token's claims against this machine and app. The key that the licence server
/// signs with is not part of this program, so no signature can be verified and every token that
/// passes the claims is still refused.
/// </summary>
public static class JwtVerifier
{
    /// <summary>
    /// Used when the caller passes null for the skew.
    /// </summary>
    private static readonly TimeSpan DefaultClockSkew = TimeSpan.FromMinutes(2);

    public static JwtVerifyResult Verify(
        string token,
        DateTimeOffset nowUtc,
        string expectedHwid,
        string? expectedLicenseKey,
        string expectedAppId,
        TimeSpan? allowedClockSkew)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return new JwtVerifyResult(false, "Malformed token: expected three parts.");

        JsonElement payload;
        try
        {
            // Header and signature are decoded only to prove their format; only the payload is
            // kept.
            DecodePart(parts[0]);
            payload = DecodePart(parts[1]);
            Base64UrlDecode(parts[2]);
        }
        catch (Exception)
        {
            return new JwtVerifyResult(false, "Malformed token: a part is not base64url-encoded JSON.");
        }

        var skew = allowedClockSkew ?? DefaultClockSkew;
        // The skew widens both limits: with the 2-minute default, a token whose exp passed one
        // minute ago still gets through here. A missing or non-numeric exp or nbf is not checked
        // at all.
        if (payload.TryGetProperty("exp", out var exp) && exp.ValueKind == JsonValueKind.Number &&
            nowUtc - skew > DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()))
            return new JwtVerifyResult(false, "Token expired.");
        if (payload.TryGetProperty("nbf", out var nbf) && nbf.ValueKind == JsonValueKind.Number &&
            nowUtc + skew < DateTimeOffset.FromUnixTimeSeconds(nbf.GetInt64()))
            return new JwtVerifyResult(false, "Token not yet valid.");

        // A missing or non-string claim reads as null, so it never equals a non-null expected
        // value.
        if (Claim(payload, "hwid") != expectedHwid)
            return new JwtVerifyResult(false, "Token was issued for another machine.");
        if (Claim(payload, "app_id") != expectedAppId)
            return new JwtVerifyResult(false, "Token was issued for another app.");
        // A null expected key skips this check.
        if (expectedLicenseKey != null && Claim(payload, "license_key") != expectedLicenseKey)
            return new JwtVerifyResult(false, "Token was issued for another license key.");

        return new JwtVerifyResult(false, "Token signature can't be verified: no signing key is available.");
    }

    private static string? Claim(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static JsonElement DecodePart(string part)
    {
        using var doc = JsonDocument.Parse(Base64UrlDecode(part));
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new FormatException("Not a JSON object.");
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return doc.RootElement.Clone();
    }

    private static byte[] Base64UrlDecode(string part)
    {
        string s = part.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops: a 6-character part gets (4 - 6 % 4) % 4 = 2
        // '=' signs, and an 8-character part gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
