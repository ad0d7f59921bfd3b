/*
 * Checks that ConnectionMode.Stored treats a missing connection_mode as tunnel, accepts "proxy",
 * and throws invalid_request for any other value.
 */
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Tests;

public class ConnectionModeTests
{
    [Fact]
    public void StoredDefaultsToTunnelAndRefusesUnknownModes()
    {
        Assert.Equal(ConnectionMode.Tunnel, ConnectionMode.Stored(new JsonObject()));
        Assert.Equal(ConnectionMode.Proxy, ConnectionMode.Stored(new JsonObject { ["connection_mode"] = "proxy" }));
        Assert.Equal("invalid_request",
            Assert.Throws<ClientFailure>(() => ConnectionMode.Stored(new JsonObject { ["connection_mode"] = "direct" })).Code);
    }
}
