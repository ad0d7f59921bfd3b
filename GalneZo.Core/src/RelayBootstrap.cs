/*
 * Resolves the relay server host named in a proxy JSON configuration and can pin it to those
 * addresses. Prepare reads and checks the host, resolves it within two seconds and records how
 * long that took. Status is "ready" when usable addresses remain and "fallback" otherwise. Apply
 * later writes the addresses into the same configuration's dns hosts map and sockopt, but only
 * when the host still matches.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace GalneZo.Core;

public sealed class RelayBootstrap
{
    private readonly string host;
    private readonly IPAddress[] addresses;

    public long ElapsedMilliseconds { get; }
    public int AddressCount => addresses.Length;
    public string Status { get; }

    private RelayBootstrap(string host, IPAddress[] addresses, long elapsed, string status)
    {
        this.host = host;
        this.addresses = addresses;
        ElapsedMilliseconds = elapsed;
        Status = status;
    }

    public static async Task<RelayBootstrap> Prepare(JsonObject safeConfiguration, CancellationToken cancel, Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        var host = RelayHost(safeConfiguration);
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            // The two-second timeout and the caller's token both cancel the lookup, but only the
            // caller's cancellation escapes below; a timeout becomes a fallback result.
            var candidates = await (resolve ?? ((name, token) => Dns.GetHostAddressesAsync(name, token)))(host, timeout.Token).WaitAsync(timeout.Token);
            if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
            var addresses = ProbeEndpoints.Normalize(candidates);
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return new RelayBootstrap(host, addresses, (long)elapsed, addresses.Length == 0 ? "fallback" : "ready");
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or IOException or TimeoutException or OperationCanceledException)
        {
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return new RelayBootstrap(host, [], (long)elapsed, "fallback");
        }
    }

    /// <summary>
    /// Requires exactly two outbounds, with the first using vless and listing a single vnext
    /// server.
    /// </summary>
    private static string RelayHost(JsonObject config)
    {
        string? host = null;
        if (config["outbounds"] is JsonArray outbounds && outbounds.Count == 2 &&
            outbounds[0]?["protocol"]?.GetValue<string>() == "vless" &&
            outbounds[0]?["settings"]?["vnext"] is JsonArray servers && servers.Count == 1)
        {
            host = servers[0]?["address"]?.GetValue<string>();
        }
        // Accepts 1 to 253 ASCII letters, digits, dots and hyphens, with no empty labels. For
        // example, "a..b" and ".a" are rejected.
        if (host is null || host.Length is < 1 or > 253 || host.Contains("..") || host[0] == '.' || host[^1] == '.' ||
            host.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '.' && c != '-'))
            throw new ClientFailure("invalid_configuration");
        return host;
    }

    public bool Apply(JsonObject safeConfiguration)
    {
        if (!string.Equals(host, RelayHost(safeConfiguration), StringComparison.OrdinalIgnoreCase))
            throw new ClientFailure("invalid_configuration");
        // With no addresses the configuration is left untouched. The TLS checks below are then
        // skipped as well.
        if (addresses.Length == 0) return false;
        var relay = safeConfiguration["outbounds"]![0]!.AsObject();
        // Addresses are pinned only when the relay uses TLS with allowInsecure explicitly false.
        if (relay["streamSettings"]?["security"]?.GetValue<string>() != "tls" ||
            relay["streamSettings"]?["tlsSettings"]?["allowInsecure"]?.GetValue<bool>() != false)
            throw new ClientFailure("invalid_configuration");
        var dns = safeConfiguration["dns"]!.AsObject();
        // Replaces any existing hosts map with one entry for the relay host.
        dns["hosts"] = new JsonObject { [host] = new JsonArray(addresses.Select(address => JsonValue.Create(address.ToString())).ToArray()) };
        // ForceIP makes the relay connect by IP. The happy-eyeballs values match ProbeConnector:
        // 250 ms between tries, interleaving families one at a time, IPv4 before IPv6.
        relay["streamSettings"]!.AsObject()["sockopt"] = new JsonObject {
            ["domainStrategy"] = "ForceIP",
            ["happyEyeballs"] = new JsonObject { ["prioritizeIPv6"] = false, ["interleave"] = 1, ["tryDelayMs"] = 250, ["maxConcurrentTry"] = 2 }
        };
        return true;
    }
}
