/*
 * Tests for the licence client. LiSeGate runs against a local HTTP server that refuses every key,
 * or against a port nobody listens on. JwtVerifier is given hand-built tokens, and HwidProvider's
 * id is checked for format. Each test starts from TestEnv.Reset, and each server is disposed
 * through its using declaration when the test ends.
 */
using AutoBak2.LiSeClient;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace AutoBak2.Tests;

public class LicenseGateTests
{
    public LicenseGateTests() => TestEnv.Reset();

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port; the probe is stopped again so the HttpListener
        // can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A licence server on this machine that refuses every key.</summary>
    private static HttpListener RefusingServer(out LiSeGateOptions options)
    {
        options = new LiSeGateOptions { BaseUri = new Uri($"http://127.0.0.1:{FreePort()}/"), Timeout = TimeSpan.FromSeconds(10) };
        var server = new HttpListener();
        server.Prefixes.Add(options.BaseUri.ToString());
        server.Start();
        // Answers every request with a JSON body whose valid field is false, whatever was asked.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes("{\"valid\": false}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return server;
    }

    [Fact]
    public async Task A_single_attempt_asks_for_a_key_and_stores_nothing_that_was_refused()
    {
        using var server = RefusingServer(out var options);

        // A blank key gets a prompt message back.
        Assert.Equal("Please enter a license key.", (await LiSeGate.TryActivateOrValidateAsync(options, " ")).Message);
        var refused = await LiSeGate.TryActivateOrValidateAsync(options, "ABCD-1234");

        Assert.False(refused.Success);
        Assert.Equal("Activation failed.", refused.Message);
        // A refused key is not written to LicenseStore.
        Assert.Null(LicenseStore.TryLoad(options.EffectiveAppId));
    }

    [Fact]
    public async Task The_gate_prompts_again_after_a_refused_key_and_ends_on_a_blank_one()
    {
        using var server = RefusingServer(out var options);
        var answers = new Queue<string>(new[] { "ABCD-1234", "" });
        int prompts = 0;

        // The first prompt returns a key the server refuses, so the gate asks again. The second
        // answer is blank, which ends the gate unlicensed after two prompts.
        bool licensed = await LiSeGate.EnsureValidAsync(options, () => { prompts++; return Task.FromResult(answers.Dequeue()); });

        Assert.False(licensed);
        Assert.Equal(2, prompts);
    }

    [Fact]
    public async Task An_unreachable_server_throws_to_the_caller()
    {
        // Nothing listens on this port, so the connection fails.
        var options = new LiSeGateOptions { BaseUri = new Uri($"http://127.0.0.1:{FreePort()}/") };

        // The gate lets the HttpRequestException through instead of turning it into a failed
        // result.
        await Assert.ThrowsAsync<HttpRequestException>(() => LiSeGate.TryActivateOrValidateAsync(options, "ABCD-1234"));
    }

    private static string Part(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Token(long exp, string hwid) =>
        Part("{\"alg\":\"EdDSA\"}") + "." +
        Part($"{{\"exp\":{exp},\"hwid\":\"{hwid}\",\"app_id\":\"AutoBak2\",\"license_key\":\"K\"}}") + "." + Part("sig");

    [Fact]
    public void The_verifier_refuses_malformed_expired_foreign_and_unverifiable_tokens()
    {
        var now = DateTimeOffset.UtcNow;
        long later = now.AddHours(1).ToUnixTimeSeconds();
        string hwid = HwidProvider.GetHwid();
        JwtVerifyResult Check(string token) => JwtVerifier.Verify(token, now, hwid, "K", "AutoBak2", null);

        // Without dots the token has one part, not three.
        Assert.Contains("Malformed", Check("not-a-token").Error);
        // The header part decodes to '{', which is not valid JSON.
        Assert.Contains("Malformed", Check(Part("{") + "." + Part("{}") + "." + Part("s")).Error);
        // Expired an hour ago, far outside the two-minute default skew.
        Assert.Equal("Token expired.", Check(Token(now.AddHours(-1).ToUnixTimeSeconds(), hwid)).Error);
        Assert.Equal("Token was issued for another machine.", Check(Token(later, "OTHER")).Error);

        // Claims that all match still fail, at the signature step.
        var rightClaims = Check(Token(later, hwid));
        Assert.False(rightClaims.Valid);
        Assert.Contains("signature", rightClaims.Error);
    }

    [Fact]
    public void The_hardware_id_is_a_stable_sha256_in_hex()
    {
        string hwid = HwidProvider.GetHwid();

        // 64 hex digits are 32 bytes, the length of a SHA-256 hash; the pattern also requires
        // upper case.
        Assert.Matches("^[0-9A-F]{64}$", hwid);
        Assert.Equal(hwid, HwidProvider.GetHwid());
    }
}
