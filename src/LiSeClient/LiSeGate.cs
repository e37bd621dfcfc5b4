/*
 * Gates the application on a license key that is checked against a remote server over HTTP.
 * EnsureValidAsync first tries the key stored for the app id. It then loops on a caller-supplied
 * prompt, trying validate and then activate for each entered key. TryActivateOrValidateAsync does
 * the same two steps once for a given key and returns a message. A server answer counts only if it
 * is marked valid and carries a token that JwtVerifier accepts for this machine's hardware ID and
 * the app id. A success with an entered key saves that key through LicenseStore. Each public call
 * builds and disposes its own HttpClient.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AutoBak2.LiSeClient;

public static class LiSeGate
{
    // Simple overload for UI callbacks that don't need the app name
    public static Task<bool> EnsureValidAsync(
        LiSeGateOptions opt,
        Func<Task<string>> showActivationUiAsync,
        CancellationToken ct = default)
    {
        if (showActivationUiAsync is null)
            throw new ArgumentNullException(nameof(showActivationUiAsync));

        // The app name passed in by the full overload is dropped through the _ parameter.
        return EnsureValidAsync(
            opt,
            _ => showActivationUiAsync(),
            ct);
    }

    // Full overload — the callback receives the app name
    public static async Task<bool> EnsureValidAsync(
        LiSeGateOptions opt,
        Func<string?, Task<string>> showActivationUiAsync,
        CancellationToken ct = default)
    {
        if (opt is null) throw new ArgumentNullException(nameof(opt));
        if (showActivationUiAsync is null) throw new ArgumentNullException(nameof(showActivationUiAsync));

        var appId = opt.EffectiveAppId;
        var appName = opt.EffectiveAppName;
        var appVersion = opt.EffectiveAppVersion;
        // The hardware ID is read once per call, sent in every request and passed to JwtVerifier
        // as the expected value.
        var hwid = HwidProvider.GetHwid();

        using var http = new HttpClient
        {
            BaseAddress = opt.BaseUri,
            Timeout = opt.Timeout
        };

        // If the stored key fails, the user is prompted just as if no key were stored.
        var stored = LicenseStore.TryLoad(appId);
        if (!string.IsNullOrWhiteSpace(stored))
        {
            if (await TryValidateFlowAsync(http, appId, appVersion, stored, hwid, ct).ConfigureAwait(false))
                return true;
        }

        while (true)
        {
            // Cancellation is checked before each prompt, so a cancelled token ends the loop with
            // OperationCanceledException instead of showing another prompt.
            ct.ThrowIfCancellationRequested();

            var key = await showActivationUiAsync(appName);
            // An empty or whitespace answer is how the prompt declines, and the method returns
            // false. Any other rejected key loops back to the prompt.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            // The key is trimmed before both server calls and before saving, so surrounding spaces
            // never reach the server or the store.
            key = key.Trim();

            // Validate first (does not create a new seat)
            if (await TryValidateFlowAsync(http, appId, appVersion, key, hwid, ct).ConfigureAwait(false))
            {
                LicenseStore.Save(appId, key);
                return true;
            }

            // If validation fails, try activation (creates a seat if allowed)
            if (await TryActivateFlowAsync(http, appId, appVersion, key, hwid, ct).ConfigureAwait(false))
            {
                LicenseStore.Save(appId, key);
                return true;
            }
        }
    }

    public static async Task<LiSeAuthResult> TryActivateOrValidateAsync(
        LiSeGateOptions opt,
        string licenseKey,
        CancellationToken ct = default)
    {
        if (opt is null) throw new ArgumentNullException(nameof(opt));
        // Blank input returns a failure result without any network call.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LiSeAuthResult(false, "Please enter a license key.");

        var appId = opt.EffectiveAppId;
        var appVersion = opt.EffectiveAppVersion;
        var hwid = HwidProvider.GetHwid();
        var key = licenseKey.Trim();

        using var http = new HttpClient
        {
            BaseAddress = opt.BaseUri,
            Timeout = opt.Timeout
        };

        // This follows the same order as the prompt loop: validate first, and only an answer that
        // is not valid falls through to activate. A valid answer without an acceptable token
        // returns failure without trying activation.
        var v = await PostAsync(http, "/api/v1/validate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);

        if (v.valid)
        {
            if (string.IsNullOrWhiteSpace(v.token))
                return new LiSeAuthResult(false, "Server did not provide a token.");

            // expectedLicenseKey is null, so only the hardware ID and app id are passed as
            // expected values.
            var vr = JwtVerifier.Verify(
                token: v.token,
                nowUtc: DateTimeOffset.UtcNow,
                expectedHwid: hwid,
                expectedLicenseKey: null,
                expectedAppId: appId,
                allowedClockSkew: null);

            if (!vr.Valid)
                return new LiSeAuthResult(false, vr.Error ?? "Token invalid.");

            LicenseStore.Save(appId, key);
            return new LiSeAuthResult(true, "License valid.");
        }

        var a = await PostAsync(http, "/api/v1/activate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
        if (!a.valid)
            return new LiSeAuthResult(false, "Activation failed.");

        if (string.IsNullOrWhiteSpace(a.token))
            return new LiSeAuthResult(false, "Server did not provide a token.");

        var ar = JwtVerifier.Verify(
            token: a.token,
            nowUtc: DateTimeOffset.UtcNow,
            expectedHwid: hwid,
            expectedLicenseKey: null,
            expectedAppId: appId,
            allowedClockSkew: null);

        if (!ar.Valid)
            return new LiSeAuthResult(false, ar.Error ?? "Token invalid.");

        LicenseStore.Save(appId, key);
        return new LiSeAuthResult(true, "Activation successful.");
    }

    /// <summary>
    /// Returns true only when the validate endpoint reports valid and its token passes JwtVerifier.
    /// The key is not saved here; the caller saves it.
    /// </summary>
    private static async Task<bool> TryValidateFlowAsync(
        HttpClient http,
        string appId,
        string appVersion,
        string key,
        string hwid,
        CancellationToken ct)
    {
        var resp = await PostAsync(http, "/api/v1/validate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
        if (!resp.valid)
            return false;

        if (string.IsNullOrWhiteSpace(resp.token))
            return false;

        var result = JwtVerifier.Verify(
            token: resp.token,
            nowUtc: DateTimeOffset.UtcNow,
            expectedHwid: hwid,
            expectedLicenseKey: null,
            expectedAppId: appId,
            allowedClockSkew: null);

        return result.Valid;
    }

    /// <summary>
    /// Applies the same checks as TryValidateFlowAsync, but against the activate endpoint.
    /// </summary>
    private static async Task<bool> TryActivateFlowAsync(
        HttpClient http,
        string appId,
        string appVersion,
        string key,
        string hwid,
        CancellationToken ct)
    {
        var resp = await PostAsync(http, "/api/v1/activate", appId, appVersion, key, hwid, ct).ConfigureAwait(false);
        if (!resp.valid)
            return false;

        if (string.IsNullOrWhiteSpace(resp.token))
            return false;

        var result = JwtVerifier.Verify(
            token: resp.token,
            nowUtc: DateTimeOffset.UtcNow,
            expectedHwid: hwid,
            expectedLicenseKey: null,
            expectedAppId: appId,
            allowedClockSkew: null);

        return result.Valid;
    }

    private static async Task<Resp> PostAsync(
        HttpClient http,
        string path,
        string appId,
        string appVersion,
        string key,
        string hwid,
        CancellationToken ct)
    {
        var req = new Req
        {
            license_key = key,
            hwid = hwid,
            app_id = appId,
            app_version = appVersion
        };

        // Web defaults use camelCase names, which leave these lowercase snake_case property names
        // unchanged. They also make reading the response case-insensitive.
        var json = JsonSerializer.Serialize(req, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        // Network errors and timeouts are not caught here and surface as exceptions from the
        // public methods. Only a non-success status becomes valid = false.
        using var resp = await http.PostAsync(path, content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return new Resp { valid = false };

        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A body of JSON null yields valid = false, and a malformed body throws JsonException.
        return JsonSerializer.Deserialize<Resp>(
                   body,
                   new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new Resp { valid = false };
    }

    private sealed class Req
    {
        public string license_key { get; set; } = "";
        public string hwid { get; set; } = "";
        public string app_id { get; set; } = "";
        public string app_version { get; set; } = "";
    }

    private sealed class Resp
    {
        public bool valid { get; set; }
        public string? token { get; set; }
        public int? refresh_after { get; set; }
        public string? expires_at { get; set; }
    }
}
