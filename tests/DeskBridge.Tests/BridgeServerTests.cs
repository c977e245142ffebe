/*
 * Tests the bridge's authorization bookkeeping, its persistent token and its call log. Each test
 * uses a fresh data folder from Ui.NewDataDir. Ui.Call returns the HTTP status for a request
 * carrying the given Authorization header.
 */
using System.Text.Json;
using Xunit;

namespace MuseDesktop.Tests;

public class BridgeServerTests
{
    /// <summary>
    /// Returns a bridge that is already listening; callers dispose it so the port is free for the
    /// next test.
    /// </summary>
    private static BridgeServer Started(string dataDir)
    {
        var bridge = new BridgeServer(dataDir);
        bridge.Start();
        return bridge;
    }

    [Fact]
    public void EachRejectedCallIsCountedWithItsReasonAndReceivedFingerprint()
    {
        using var bridge = Started(Ui.NewDataDir());
        // This second bridge is never started. It only supplies a well-formed token from another
        // folder, so its fingerprint can be compared with what the first bridge records.
        var other = new BridgeServer(Ui.NewDataDir());
        // A successful call comes first to show that it does not count as a failure.
        Assert.Equal(200, Ui.Call("Bearer " + bridge.Token));
        Assert.Equal(0, bridge.AuthFailureCount);

        Assert.Equal(401, Ui.Call(null));
        Assert.Equal("no_token", bridge.LastAuthFailureCategory);
        Assert.Null(bridge.LastAuthFailureReceivedFingerprint);

        // Unsubstituted template text is classed as surrogate_received rather than a mismatch, and
        // its fingerprint is still recorded.
        Assert.Equal(401, Ui.Call("Bearer {{DESKBRIDGE_TOKEN}}"));
        Assert.Equal("surrogate_received", bridge.LastAuthFailureCategory);
        Assert.NotNull(bridge.LastAuthFailureReceivedFingerprint);

        Assert.Equal(401, Ui.Call("Bearer " + other.Token));
        Assert.Equal("token_mismatch", bridge.LastAuthFailureCategory);
        Assert.Equal(other.ExpectedTokenFingerprint, bridge.LastAuthFailureReceivedFingerprint);
        // The three rejections counted are: no token, surrogate and mismatch.
        Assert.Equal(3, bridge.AuthFailureCount);
        Assert.InRange(bridge.LastAuthFailureAt!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    [Fact]
    public void TheTokenIsKeptInTheDataFolder()
    {
        var dataDir = Ui.NewDataDir();
        var first = new BridgeServer(dataDir).Token;
        // The same folder yields the same 64-character token, and a different folder yields a new
        // one.
        Assert.Equal(64, first.Length);
        Assert.Equal(first, new BridgeServer(dataDir).Token);
        Assert.NotEqual(first, new BridgeServer(Ui.NewDataDir()).Token);
    }

    [Fact]
    public void EveryCallIsLoggedWithoutTheToken()
    {
        var dataDir = Ui.NewDataDir();
        using (var bridge = Started(dataDir))
        {
            Ui.Call("Bearer " + bridge.Token);
            Ui.Call("Bearer " + bridge.Token, "/other?token=" + bridge.Token);
            Ui.Call("Bearer nope");
        }
        // The log is read only after the bridge has been disposed.
        var log = File.ReadAllLines(Path.Combine(dataDir, "bridge-log.jsonl"));
        // The token must not appear anywhere in the log, not even from the query string of the
        // second call.
        Assert.DoesNotContain(File.ReadAllText(Path.Combine(dataDir, "bridge-token")), string.Join("\n", log));
        var calls = log.Select(line => JsonDocument.Parse(line).RootElement)
            .Select(e => (e.GetProperty("path").GetString(), e.GetProperty("status").GetInt32(), e.GetProperty("auth").GetString()));
        // The query string is dropped from the logged path, and an unknown path gets 404 while
        // auth stays "ok". "Bearer nope" is logged as surrogate_received, not token_mismatch.
        Assert.Equal(new[] { ("/status", 200, "ok"), ("/other", 404, "ok"), ("/status", 401, "surrogate_received") }, calls);
    }
}
