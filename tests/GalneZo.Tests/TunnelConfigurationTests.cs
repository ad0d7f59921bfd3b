/*
 * Checks that TunnelConfiguration.Build turns a control-server connection into a client
 * configuration for tunnel or proxy mode, and that bad input makes it throw ClientFailure with a
 * specific code. Connection gives a valid vless relay over ws with TLS. Each refusal case changes
 * one part of a fresh copy and reads the resulting code through Refusal. RelayBootstrapTests also
 * uses Build to get a valid configuration.
 */
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Tests;

public class TunnelConfigurationTests
{
    /// <summary>
    /// These credentials pass Build's checks; the "short" user in RefusesInvalidConfiguration shows
    /// that a shorter name is refused.
    /// </summary>
    internal const string User = "user-0123456789ab", Password = "password-0123456789abcdefghijklmn";

    /// <summary>A connection as the control server sends it: a vless relay over ws with TLS.</summary>
    internal static JsonObject Connection() => JsonNode.Parse("""
        {"account":{"access":{"allowed":true,"expires_at":"2099-01-01T00:00:00Z"}},
         "outbound":{"protocol":"vless",
          "settings":{"vnext":[{"address":"relay.galnezo.example","port":443,
            "users":[{"id":"5f0c3c6e-2d7a-4b8e-9a41-6c1e2b7d9f30","encryption":"none"}]}]},
          "streamSettings":{"network":"ws","security":"tls",
            "tlsSettings":{"serverName":"relay.galnezo.example","allowInsecure":false},
            "wsSettings":{"host":"relay.galnezo.example"}}}}
        """)!.AsObject();

    /// <summary>
    /// The SOCKS port is fixed at 20000; the defaults give tunnel mode with no HTTP port.
    /// </summary>
    internal static JsonObject Build(string mode = "tunnel", int httpPort = 0) =>
        TunnelConfiguration.Build(Connection(), 20000, User, Password, mode, httpPort);

    /// <summary>
    /// Returns the code of the ClientFailure that Build throws, and fails the test if Build throws
    /// none.
    /// </summary>
    private static string Refusal(JsonObject connection, int socksPort = 20000, string user = User, string mode = "tunnel", int httpPort = 0) =>
        Assert.Throws<ClientFailure>(() => TunnelConfiguration.Build(connection, socksPort, user, Password, mode, httpPort)).Code;

    [Fact]
    public void TunnelModeRoutesEverythingThroughTheTunAdapter()
    {
        var config = Build();
        var inbounds = config["inbounds"]!.AsArray();
        // Tunnel mode puts the tun inbound first, then the authenticated probe inbound on the
        // SOCKS port.
        Assert.Equal(["tun", "probe"], inbounds.Select(i => i!["tag"]!.GetValue<string>()));
        Assert.Equal(20000, inbounds[1]!["port"]!.GetValue<int>());
        Assert.Equal(User, inbounds[1]!["settings"]!["accounts"]![0]!["user"]!.GetValue<string>());
        var relay = config["outbounds"]![0]!;
        Assert.Equal("relay.galnezo.example", relay["settings"]!["vnext"]![0]!["address"]!.GetValue<string>());
        // The connection gives no ws path, so "/ws" here is filled in by Build.
        Assert.Equal("/ws", relay["streamSettings"]!["wsSettings"]!["path"]!.GetValue<string>());
        Assert.Equal("dns", config["routing"]!["rules"]![0]!["outboundTag"]!.GetValue<string>());
    }

    [Fact]
    public void ProxyModeReplacesTunWithHttpInbound()
    {
        var config = Build("proxy", 20001);
        var inbounds = config["inbounds"]!.AsArray();
        // Proxy mode drops tun and adds system-proxy on the HTTP port after the probe inbound; it
        // also has no routing rules.
        Assert.Equal(["probe", "system-proxy"], inbounds.Select(i => i!["tag"]!.GetValue<string>()));
        Assert.Equal(20001, inbounds[1]!["port"]!.GetValue<int>());
        Assert.Null(config["routing"]!["rules"]);
    }

    [Fact]
    public void ExpiredAccountIsReportedBeforeMalformedData()
    {
        var connection = Connection();
        // An expired account and an unsupported protocol together give access_unavailable, so the
        // expiry check wins over malformed data.
        connection["account"]!["access"]!["expires_at"] = "2000-01-01T00:00:00Z";
        connection["outbound"]!["protocol"] = "vmess";
        Assert.Equal("access_unavailable", Refusal(connection));
    }

    [Fact]
    public void RefusesInvalidConfiguration()
    {
        Assert.Equal("invalid_configuration", Refusal(Connection(), user: "short"));
        // Port 1023 is refused while 20000 is accepted.
        Assert.Equal("invalid_configuration", Refusal(Connection(), socksPort: 1023));
        static JsonNode Relay(JsonObject o) => o["settings"]!["vnext"]![0]!;
        // Each change breaks the outbound in one way on its own: a protocol other than vless, a
        // second relay, a second user, the empty Guid as user id, encryption other than "none", a
        // missing allowInsecure, any flow, or a ws path without a leading slash.
        foreach (var change in new Action<JsonObject>[] {
            o => o["protocol"] = "vmess",
            o => o["settings"]!["vnext"]!.AsArray().Add(Relay(o).DeepClone()),
            o => Relay(o)["users"]!.AsArray().Add(Relay(o)["users"]![0]!.DeepClone()),
            o => Relay(o)["users"]![0]!["id"] = Guid.Empty.ToString(),
            o => Relay(o)["users"]![0]!["encryption"] = "aes-128-gcm",
            o => o["streamSettings"]!["tlsSettings"]!.AsObject().Remove("allowInsecure"),
            o => Relay(o)["users"]![0]!["flow"] = "xtls-rprx-vision",
            o => o["streamSettings"]!["wsSettings"]!["path"] = "ws" })
        {
            var connection = Connection();
            // Each change goes to a new copy, so no case inherits an earlier break.
            change(connection["outbound"]!.AsObject());
            Assert.Equal("invalid_configuration", Refusal(connection));
        }
        // An HTTP port equal to the SOCKS port is a configuration error, but an unknown mode is
        // reported as invalid_request.
        Assert.Equal("invalid_configuration", Refusal(Connection(), mode: "proxy", httpPort: 20000));
        Assert.Equal("invalid_request", Refusal(Connection(), mode: "direct"));
    }
}
