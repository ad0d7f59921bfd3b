/*
 * Checks ProbeEndpoints with an injected resolver and clock: Prime resolves addresses, ForTunnel
 * serves them only for the expected host on port 443 and reports whether they came from the primed
 * cache, and that cache ends after 30 s, at FinishStartup, or when priming finishes after startup.
 */
using System.Net;
using GalneZo.Core;

namespace GalneZo.Tests;

public class ProbeEndpointsTests
{
    /// <summary>
    /// With 1000 ticks per second, Now counts milliseconds.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public long Now;
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Now;
    }

    private const string Host = "galnezo.example";
    private static readonly IPAddress Address = IPAddress.Parse("203.0.113.9");

    private static ProbeEndpoints Endpoints(Clock? clock = null) =>
        new((_, _) => Task.FromResult(new[] { Address }), clock);

    [Fact]
    public async Task PrimedAddressesServeTheTunnel()
    {
        var endpoints = Endpoints();
        await endpoints.Prime(CancellationToken.None);
        Assert.Equal(1, endpoints.PrimeCount);
        var (addresses, primed) = await endpoints.ForTunnel(Host, 443, CancellationToken.None);
        Assert.Equal([Address], addresses);
        Assert.True(primed);
    }

    [Fact]
    public async Task KeepsOnlyUsableAddressesOnce()
    {
        var unusable = new[] { "127.0.0.1", "0.0.0.0", "::", "::1", "fe80::1", "ff02::1", "224.0.0.1", "255.255.255.255" };
        var usable = Enumerable.Range(1, 20).Select(i => $"198.51.100.{i}");
        var answer = unusable.Concat(["::ffff:198.51.100.1", "198.51.100.1"]).Concat(usable).Select(IPAddress.Parse).ToArray();
        var endpoints = new ProbeEndpoints((_, _) => Task.FromResult(answer));
        await endpoints.Prime(CancellationToken.None);
        var (addresses, _) = await endpoints.ForTunnel(Host, 443, CancellationToken.None);
        Assert.Equal(usable.Take(16).Select(IPAddress.Parse), addresses);
    }

    [Fact]
    public async Task CacheEndsAfterThirtySecondsOrStartup()
    {
        var clock = new Clock();
        var endpoints = Endpoints(clock);
        await endpoints.Prime(CancellationToken.None);
        // 30000 ms is 30 s, and from that moment the primed answer no longer counts as primed.
        clock.Now += 30_000;
        Assert.False((await endpoints.ForTunnel(Host, 443, CancellationToken.None)).Primed);
        await endpoints.Prime(CancellationToken.None);
        // After FinishStartup even a fresh prime does not serve the tunnel.
        endpoints.FinishStartup();
        Assert.False((await endpoints.ForTunnel(Host, 443, CancellationToken.None)).Primed);
    }

    [Fact]
    public async Task PrimeEndingAfterStartupIsDiscarded()
    {
        var answer = new TaskCompletionSource<IPAddress[]>();
        var endpoints = new ProbeEndpoints((_, _) => answer.Task);
        var prime = endpoints.Prime(CancellationToken.None);
        // Startup ends before the resolver answers, so the late result is not counted.
        endpoints.FinishStartup();
        answer.SetResult([Address]);
        await prime;
        Assert.Equal(0, endpoints.PrimeCount);
    }

    [Fact]
    public async Task RefusesOtherHostOrPort()
    {
        var endpoints = Endpoints();
        // A different host, or the expected host on another port, is refused as invalid_request.
        foreach (var (host, port) in new[] { ("example.com", 443), (Host, 80) })
            Assert.Equal("invalid_request",
                (await Assert.ThrowsAsync<ClientFailure>(() => endpoints.ForTunnel(host, port, CancellationToken.None))).Code);
    }
}
