/*
 * Checks that RelayBootstrap.Prepare resolves the relay host of a built tunnel configuration and
 * that Apply pins the resolved addresses into it. When resolution fails or never finishes, Prepare
 * falls back and Apply leaves the configuration unchanged. Each case builds a fresh configuration
 * with TunnelConfigurationTests.Build and passes a resolver delegate to Prepare, then calls Apply
 * on the result.
 */
using System.Net;
using System.Net.Sockets;
using GalneZo.Core;

namespace GalneZo.Tests;

public class RelayBootstrapTests
{
    /// <summary>
    /// Returns one IPv4-mapped IPv6 address and one plain IPv6 address at once, whatever the host
    /// or token.
    /// </summary>
    private static Task<IPAddress[]> Resolved(string host, CancellationToken cancel) =>
        Task.FromResult(new[] { IPAddress.Parse("::ffff:203.0.113.7"), IPAddress.Parse("2001:db8::7") });

    [Fact]
    public async Task ApplyPinsTheResolvedRelay()
    {
        var config = TunnelConfigurationTests.Build();
        var relay = await RelayBootstrap.Prepare(config, CancellationToken.None, Resolved);
        Assert.Equal(("ready", 2), (relay.Status, relay.AddressCount));
        Assert.True(relay.Apply(config));
        // The mapped address comes out in dotted IPv4 form, ahead of the IPv6 one, so Apply unmaps
        // addresses and keeps the resolver's order.
        Assert.Equal(["203.0.113.7", "2001:db8::7"],
            config["dns"]!["hosts"]!["relay.galnezo.example"]!.AsArray().Select(a => a!.GetValue<string>()));
        Assert.Equal("ForceIP", config["outbounds"]![0]!["streamSettings"]!["sockopt"]!["domainStrategy"]!.GetValue<string>());
    }

    [Fact]
    public async Task ResolverFailureAndTimeoutFallBack()
    {
        // The first resolver fails at once with HostNotFound. The second never completes, and the
        // token is never canceled, so this case returns only if Prepare gives up waiting on its
        // own.
        foreach (var resolve in new Func<string, CancellationToken, Task<IPAddress[]>>[] {
            (_, _) => Task.FromException<IPAddress[]>(new SocketException((int)SocketError.HostNotFound)),
            (_, _) => new TaskCompletionSource<IPAddress[]>().Task })
        {
            var config = TunnelConfigurationTests.Build();
            // This snapshot lets the last assertion show that neither Prepare nor a refused Apply
            // changed the configuration.
            var before = config.ToJsonString();
            var relay = await RelayBootstrap.Prepare(config, CancellationToken.None, resolve);
            Assert.Equal("fallback", relay.Status);
            Assert.False(relay.Apply(config));
            Assert.Equal(before, config.ToJsonString());
        }
    }

    [Fact]
    public async Task RefusesOtherShapesHostsAndInsecureRelays()
    {
        var single = TunnelConfigurationTests.Build();
        // With the second outbound removed, Prepare throws invalid_configuration instead of
        // falling back.
        single["outbounds"]!.AsArray().RemoveAt(1);
        Assert.Equal("invalid_configuration",
            (await Assert.ThrowsAsync<ClientFailure>(() => RelayBootstrap.Prepare(single, CancellationToken.None, Resolved))).Code);
        // An already-canceled token makes Prepare throw an OperationCanceledException, or a type
        // derived from it, rather than return a fallback.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => RelayBootstrap.Prepare(TunnelConfigurationTests.Build(), new CancellationToken(true), Resolved));
        var relay = await RelayBootstrap.Prepare(TunnelConfigurationTests.Build(), CancellationToken.None, Resolved);
        var other = TunnelConfigurationTests.Build();
        // Apply on a configuration that names another relay host throws rather than returning
        // false.
        other["outbounds"]![0]!["settings"]!["vnext"]![0]!["address"] = "other.galnezo.example";
        Assert.Equal("invalid_configuration", Assert.Throws<ClientFailure>(() => relay.Apply(other)).Code);
        var plain = TunnelConfigurationTests.Build();
        // A relay whose stream security is "none" is refused by Apply in the same way.
        plain["outbounds"]![0]!["streamSettings"]!["security"] = "none";
        Assert.Equal("invalid_configuration", Assert.Throws<ClientFailure>(() => relay.Apply(plain)).Code);
    }
}
