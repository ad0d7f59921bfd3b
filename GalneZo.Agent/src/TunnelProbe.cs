/*
 * Verifies that a local SOCKS proxy, and either a named tunnel interface or a local HTTP proxy,
 * actually carry traffic: it fetches a nonce-echo endpoint through each and times the round trip.
 * Check and Measure first use Owned to confirm that this process holds the loopback listeners and,
 * in tunnel mode, the best routes. They then run Challenge over the matching HttpClient and
 * confirm ownership again afterwards. The tunnel client dials through ConnectThroughTun, which
 * pins each socket to the interface. Every step updates a shared diagnostics object under a lock,
 * and each change goes to the report callback as a snapshot until FreezeDiagnostics detaches it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Agent;

public sealed class TunnelProbe : IDisposable
{
    private readonly int port, httpPort;
    private readonly string mode;
    private readonly HttpClient proxyClient, tunClient, httpClient;
    private readonly ProbeEndpoints endpoints;
    private Action<JsonObject>? report;
    private readonly object diagnosticGate = new();
    /// <summary>
    /// Counters start at zero so every snapshot carries them; path-specific keys such as tun_ms or
    /// http_failures appear on first use.
    /// </summary>
    private readonly JsonObject diagnostics = new()
    {
        ["checks"] = 0,
        ["route_waits"] = 0,
        ["proxy_failures"] = 0,
        ["tun_failures"] = 0,
        ["dial_attempts"] = 0
    };

    public TunnelProbe(int port, string user, string password,
        ProbeEndpoints endpoints, Action<JsonObject>? report = null,
        string mode = "tunnel", int httpPort = 0)
    {
        this.port = port;
        this.endpoints = endpoints;
        this.report = report;
        this.mode = ConnectionMode.Parse(mode);
        this.httpPort = httpPort;
        // Requests go through the SOCKS5 listener on the given loopback port with the supplied
        // credentials; redirects and cookies are off, so each probe is a single self-contained
        // request.
        var proxyHandler = new SocketsHttpHandler {
            AllowAutoRedirect = false, UseCookies = false, UseProxy = true,
            Proxy = new WebProxy($"socks5://127.0.0.1:{port}")
            { Credentials = new NetworkCredential(user, password) },
            ConnectTimeout = TimeSpan.FromSeconds(8)
        };
        proxyClient = new HttpClient(proxyHandler)
            { Timeout = TimeSpan.FromSeconds(12) };
        // Bypasses any proxy; its ConnectCallback replaces normal dialing, so name resolution and
        // TCP go through ConnectThroughTun.
        var tunHandler = new SocketsHttpHandler {
            AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            ConnectCallback = ConnectThroughTun
        };
        tunClient = new HttpClient(tunHandler)
            { Timeout = TimeSpan.FromSeconds(12) };
        // Compares the raw mode argument, so httpClient is built only when it is exactly "proxy"
        // and otherwise stays null; ProxySettings.Local is called with the HTTP port before the
        // client is built.
        if (mode == "proxy") {
            ProxySettings.Local(httpPort);
            var httpHandler = new SocketsHttpHandler {
                AllowAutoRedirect = false, UseCookies = false, UseProxy = true,
                Proxy = new WebProxy($"http://127.0.0.1:{httpPort}"),
                ConnectTimeout = TimeSpan.FromSeconds(8)
            };
            httpClient = new HttpClient(httpHandler)
                { Timeout = TimeSpan.FromSeconds(12) };
        }
    }

    /// <summary>
    /// Applies a change to the shared diagnostics and publishes a deep copy, both under
    /// diagnosticGate, so concurrent probe paths never interleave edits and the callback never sees
    /// a later mutation. Once report is null the change is skipped, so diagnostics stop changing
    /// after FreezeDiagnostics.
    /// </summary>
    private void Report(Action<JsonObject> change)
    {
        lock (diagnosticGate) {
            if (report is null) return;
            change(diagnostics);
            report(diagnostics.DeepClone().AsObject());
        }
    }

    /// <summary>
    /// A missing or null key counts as 0, so the first Increment of "http_failures" stores 1.
    /// </summary>
    private static void Increment(JsonObject data, string key) =>
        data[key] = (data[key]?.GetValue<int>() ?? 0) + 1;
    /// <summary>
    /// Cancellation is split by the token: if the caller's token fired, the reason is "canceled";
    /// otherwise the OperationCanceledException came from a timeout such as HttpClient.Timeout.
    /// </summary>
    public static string FailureReason(Exception failure, CancellationToken cancel)
    {
        if (failure is not OperationCanceledException) return Contracts.Error(failure);
        return cancel.IsCancellationRequested ? "canceled" : "timeout";
    }
    public void FreezeDiagnostics()
    {
        endpoints.FinishStartup();
        // Clearing report under the same lock lets any Report already running finish, and makes
        // later ones no-ops.
        lock (diagnosticGate) report = null;
    }

    public void Dispose()
    {
        endpoints.FinishStartup();
        proxyClient.Dispose();
        tunClient.Dispose();
        // httpClient exists only when built in proxy mode, hence the null check.
        httpClient?.Dispose();
    }
    /// <summary>
    /// True only if the up interface named GalneZo is the best route for both a public IPv4 and a
    /// public IPv6 address; if either family has no properties, the index is -1 and the check
    /// fails.
    /// </summary>
    public static bool RoutesOwned()
    {
        var network = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name == "GalneZo"
                && n.OperationalStatus == OperationalStatus.Up);
        if (network is null) return false;
        var properties = network.GetIPProperties();
        return Best("1.1.1.1", properties.GetIPv4Properties()?.Index ?? -1) &&
            Best("2606:4700:4700::1111", properties.GetIPv6Properties()?.Index ?? -1);
    }

    /// <summary>
    /// Builds a zeroed 28-byte socket address for GetBestInterfaceEx in unmanaged memory that is
    /// always freed. The family value goes in the first byte, and the address bytes go at offset 4
    /// for IPv4 or offset 8 for IPv6.
    /// </summary>
    private static bool Best(string value, int expected)
    {
        var address = IPAddress.Parse(value);
        var bytes = new byte[28];
        bytes[0] = (byte)(address.AddressFamily == AddressFamily.InterNetwork
            ? 2 : 23);
        address.GetAddressBytes().CopyTo(bytes,
            address.AddressFamily == AddressFamily.InterNetwork ? 4 : 8);
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        try {
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            // A non-positive expected index fails before the native call, so the -1 for a missing
            // family never matches; a non-zero return from GetBestInterfaceEx counts as no route.
            return expected > 0 && GetBestInterfaceEx(pointer, out var interfaceIndex) == 0 &&
                interfaceIndex == expected;
        } finally {
            Marshal.FreeHGlobal(pointer);
        }
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestInterfaceEx(nint address, out uint index);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(nint table, ref int length,
        bool sorted, int family, int tableClass, uint reserved);

    /// <summary>
    /// True when the IPv4 listening TCP table holds a row whose fields match the state and
    /// local-address constants, the given port and this process id; any API failure or inconsistent
    /// table yields false.
    /// </summary>
    public static bool ListenerOwned(int port)
    {
        const int Ipv4 = 2, Listen = 3, ProcessOffset = 20, RowLength = 24;
        var length = 0;
        // This first call passes no buffer and only fills length with the required size.
        GetExtendedTcpTable(nint.Zero, ref length, false, Ipv4, Listen, 0);
        // Refuses sizes above 16 MiB before allocating.
        if (length <= 0 || length > 16 * 1024 * 1024) return false;
        var pointer = Marshal.AllocHGlobal(length);
        try {
            if (GetExtendedTcpTable(pointer, ref length, false, Ipv4, Listen, 0) != 0)
                return false;
            var count = Marshal.ReadInt32(pointer);
            // All rows must fit in the returned length: 3 rows need 4 + 3 * 24 = 76 bytes.
            if (count < 0 || 4L + count * (long)RowLength > length) return false;
            for (var i = 0; i < count; i++) {
                var row = pointer + 4 + i * RowLength;
                // The port is stored high byte first, so bytes 0x1F and 0x90 give 8080.
                var localPort = (Marshal.ReadByte(row, 8) << 8) | Marshal.ReadByte(row, 9);
                if (Marshal.ReadInt32(row) == 2 &&
                    Marshal.ReadInt32(row, 4) == 0x0100007F &&
                    localPort == port &&
                    Marshal.ReadInt32(row, ProcessOffset) == Environment.ProcessId) {
                    return true;
                }
            }
        } finally {
            Marshal.FreeHGlobal(pointer);
        }
        return false;
    }

    /// <summary>
    /// Counts the check; a failed ownership test is also counted as a route wait before failing
    /// with route_not_ready. The second probe path is the tunnel in tunnel mode and the HTTP proxy
    /// otherwise. Ownership is checked again afterwards, so a route lost mid-check still fails.
    /// </summary>
    public async Task<int> Check(CancellationToken cancel)
    {
        Report(data => Increment(data, "checks"));
        if (!Owned()) {
            Report(data => Increment(data, "route_waits"));
            throw new ClientFailure("route_not_ready");
        }
        var firstMs = await ParallelProbe.Verify(
            c => CheckedChallenge(proxyClient, "proxy", c),
            c => mode == "tunnel" ? CheckedChallenge(tunClient, "tun", c) :
                CheckedChallenge(httpClient!, "http", c), cancel);
        if (!Owned()) throw new ClientFailure("route_not_ready");
        return firstMs;
    }
    /// <summary>
    /// Runs one timed challenge over the tunnel or HTTP client without touching the check counters;
    /// the SOCKS path is not measured here.
    /// </summary>
    public async Task<int> Measure(CancellationToken cancel)
    {
        if (!Owned()) throw new ClientFailure("route_not_ready");
        var elapsed = await Challenge(mode == "tunnel" ? tunClient : httpClient!,
            cancel);
        if (!Owned()) throw new ClientFailure("route_not_ready");
        return elapsed;
    }
    /// <summary>
    /// Requires the SOCKS listener on port to belong to this process, plus the interface routes in
    /// tunnel mode or the HTTP listener otherwise.
    /// </summary>
    private bool Owned() => ListenerOwned(port) &&
        (mode == "tunnel" ? RoutesOwned() : ListenerOwned(httpPort));

    /// <summary>
    /// Runs Challenge while recording path-prefixed results, then rethrows the original exception.
    /// For path "tun", success writes tun_ms and tun_ok; failure writes tun_failures, tun_failed_ms
    /// and tun_last_error.
    /// </summary>
    private async Task<int> CheckedChallenge(HttpClient client, string path,
        CancellationToken cancel)
    {
        var watch = Stopwatch.StartNew();
        try {
            var ms = await Challenge(client, cancel);
            Report(data => {
                data[path + "_ms"] = watch.ElapsedMilliseconds;
                data[path + "_ok"] = true;
            });
            return ms;
        } catch (Exception failure) {
            Report(data => {
                Increment(data, path + "_failures");
                data[path + "_failed_ms"] = watch.ElapsedMilliseconds;
                var reason = FailureReason(failure, cancel);
                data[path + "_ok"] = false;
                data[path + "_last_error"] = reason;
                // The first_failure keys keep the earliest failure, since this class never clears
                // them.
                if (data["first_failure_path"] is null) {
                    data["first_failure_path"] = path;
                    data["first_failure_reason"] = reason;
                }
                // Copies the stage ConnectThroughTun last reported, showing whether the tunnel
                // failed while resolving, connecting or during TLS and HTTP.
                if (path == "tun") data["tun_failed_stage"] = data["tun_stage"]?.DeepClone();
            });
            throw;
        }
    }

    /// <summary>
    /// Connect callback for tunClient: resolves the host through endpoints.ForTunnel, then dials
    /// the results via ProbeConnector.Connect with sockets pinned to the GalneZo interface,
    /// publishing tun_stage and timings as it goes.
    /// </summary>
    private async ValueTask<Stream> ConnectThroughTun(
        SocketsHttpConnectionContext context, CancellationToken cancel)
    {
        if (!RoutesOwned()) throw new ClientFailure("route_not_ready");
        // Single throws if the interface has vanished, or is duplicated, since the route check.
        var network = NetworkInterface.GetAllNetworkInterfaces().Single(n =>
            n.Name == "GalneZo" && n.OperationalStatus == OperationalStatus.Up);
        var properties = network.GetIPProperties();
        var watch = Stopwatch.StartNew();
        Report(data => data["tun_stage"] = "resolving");
        IPAddress[] addresses;
        bool bootstrapUsed;
        try {
            (addresses, bootstrapUsed) = await endpoints.ForTunnel(context.DnsEndPoint.Host,
                context.DnsEndPoint.Port, cancel);
        } finally {
            // DNS time is reported even when resolution throws.
            Report(data => data["tun_dns_ms"] = watch.ElapsedMilliseconds);
        }
        Report(data => {
            data["bootstrap_used"] = bootstrapUsed;
            data["address_count"] = addresses.Length;
            data["tun_stage"] = "connecting";
        });
        watch.Restart();
        Stream stream;
        try {
            stream = await ProbeConnector.Connect(addresses, async (address, attemptCancel) => {
                if (!RoutesOwned()) throw new ClientFailure("route_not_ready");
                // The source is the interface's first unicast address of the target's family that
                // is not IPv6 link-local; with none, the attempt fails as an unsupported family.
                var source = properties.UnicastAddresses.Select(address => address.Address)
                    .FirstOrDefault(candidate => candidate.AddressFamily == address.AddressFamily &&
                        !candidate.IsIPv6LinkLocal);
                if (source is null) {
                    throw new SocketException((int)SocketError.AddressFamilyNotSupported);
                }
                Report(data => Increment(data, "dial_attempts"));
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                    { NoDelay = true };
                try {
                    var ipv4 = address.AddressFamily == AddressFamily.InterNetwork;
                    var index = ipv4 ? properties.GetIPv4Properties().Index :
                        properties.GetIPv6Properties().Index;
                    // The interface index is passed in network byte order for IPv4 and unchanged
                    // for IPv6; the socket is then bound to the interface's own address before
                    // connecting.
                    socket.SetSocketOption(ipv4 ? SocketOptionLevel.IP : SocketOptionLevel.IPv6,
                        (SocketOptionName)31, ipv4 ? IPAddress.HostToNetworkOrder(index) : index);
                    socket.Bind(new IPEndPoint(source, 0));
                    await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port),
                        attemptCancel);
                    return new NetworkStream(socket, true);
                } catch {
                    socket.Dispose();
                    throw;
                }
            }, cancel);
        } catch {
            // Any dial failure invalidates endpoints before the exception is rethrown.
            endpoints.Invalidate();
            throw;
        } finally {
            Report(data => data["tun_tcp_ms"] = watch.ElapsedMilliseconds);
        }
        Report(data => data["tun_stage"] = "tls_http");
        return stream;
    }

    /// <summary>
    /// Fetches the probe URL with a fresh random nonce. It succeeds only on a success status and a
    /// JSON body whose galnezo_probe field equals that nonce. The buffer is one byte larger than
    /// the limit, so filling all 1025 bytes shows the body exceeds 1024 without reading the rest.
    /// The time covers headers and body, and the checked cast throws past int.MaxValue
    /// milliseconds.
    /// </summary>
    private static async Task<int> Challenge(HttpClient client, CancellationToken cancel)
    {
        var nonce = Contracts.RandomSecret();
        var watch = Stopwatch.StartNew();
        using var response = await client.GetAsync(
            Contracts.Origin + "/mobile/v1/probe/?nonce=" + nonce,
            HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        using var body = await response.Content.ReadAsStreamAsync(cancel);
        var bytes = new byte[1025];
        var length = 0;
        while (length < bytes.Length) {
            var read = await body.ReadAsync(bytes.AsMemory(length), cancel);
            if (read <= 0) break;
            length += read;
        }
        if (length > 1024)
            throw new ClientFailure("probe_failed");
        var json = JsonNode.Parse(bytes.AsSpan(0, length));
        if (json?["galnezo_probe"]?.GetValue<string>() != nonce)
            throw new ClientFailure("probe_failed");
        return checked((int)watch.ElapsedMilliseconds);
    }
}
