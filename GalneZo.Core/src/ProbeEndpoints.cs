/*
 * Resolves the fixed host taken from Contracts.Origin and keeps the addresses briefly so an early
 * tunnel can reuse them. Prime fills the cache, and ForTunnel hands out a copy while it is under
 * 30 seconds old. After FinishStartup the cache is never used again. Invalidate drops it, and
 * ForTunnel also drops a stale cache before resolving again. All cache state is read and written
 * under gate.
 */
using System.Net;
using System.Net.Sockets;

namespace GalneZo.Core;

public sealed class ProbeEndpoints
{
    private static readonly string Host = new Uri(Contracts.Origin).DnsSafeHost;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> resolve;
    private readonly TimeProvider clock;
    private readonly object gate;
    private IPAddress[]? primed;
    private long preparedAt;
    /// <summary>
    /// Once set by FinishStartup, Prime no longer stores results and ForTunnel always resolves
    /// fresh.
    /// </summary>
    private bool finished;

    public ProbeEndpoints(Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null, TimeProvider? clock = null)
    {
        this.resolve = resolve ?? ((host, cancel) => Dns.GetHostAddressesAsync(host, cancel));
        this.clock = clock ?? TimeProvider.System;
        gate = new object();
    }

    public long PrimeMilliseconds { get; private set; }
    public int PrimeCount { get; private set; }

    /// <summary>
    /// Resolution failures and cancellation are swallowed, so a failed prime leaves
    /// PrimeMilliseconds and PrimeCount at zero and the cache unchanged.
    /// </summary>
    public async Task Prime(CancellationToken cancel)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        PrimeMilliseconds = 0;
        PrimeCount = 0;
        try
        {
            var addresses = Normalize(await resolve(Host, cancel).WaitAsync(cancel));
            // A result that arrives after cancellation is discarded instead of being cached.
            if (cancel.IsCancellationRequested) return;
            lock (gate)
            {
                if (!finished)
                {
                    primed = addresses.ToArray();
                    preparedAt = clock.GetTimestamp();
                    PrimeMilliseconds = started.ElapsedMilliseconds;
                    PrimeCount = primed.Length;
                }
            }
        }
        catch (Exception exception) when (exception is SocketException or IOException or TimeoutException or OperationCanceledException)
        {
        }
    }

    public async Task<(IPAddress[] Addresses, bool Primed)> ForTunnel(string host, int port, CancellationToken cancel)
    {
        // Only the origin host on port 443 is accepted; the host comparison ignores case.
        if (!string.Equals(host, Host, StringComparison.OrdinalIgnoreCase) || port != 443)
            throw new ClientFailure("invalid_request");
        cancel.ThrowIfCancellationRequested();
        lock (gate)
        {
            // A copy is returned so callers cannot change the cached array.
            if (!finished && primed is { Length: > 0 } && clock.GetElapsedTime(preparedAt) < TimeSpan.FromSeconds(30))
                return (primed.ToArray(), true);
            primed = null;
        }
        return (Normalize(await resolve(Host, cancel).WaitAsync(cancel)), false);
    }

    public void Invalidate()
    {
        lock (gate) primed = null;
    }

    public void FinishStartup()
    {
        lock (gate)
        {
            finished = true;
            primed = null;
        }
    }

    /// <summary>
    /// Converts IPv4-mapped IPv6 addresses to IPv4 first. It then drops loopback, unspecified, IPv6
    /// link-local and IPv6 multicast addresses, and IPv4 addresses whose first byte is 224 or
    /// higher. Finally it removes duplicates and keeps at most 16.
    /// </summary>
    internal static IPAddress[] Normalize(IEnumerable<IPAddress> addresses)
    {
        return addresses
            .Select(address => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address)
            .Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            .Where(address =>
                !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any) &&
                !address.Equals(IPAddress.IPv6Any) &&
                !address.IsIPv6LinkLocal && !address.IsIPv6Multicast &&
                (address.AddressFamily != AddressFamily.InterNetwork || address.GetAddressBytes()[0] < 224))
            .Distinct()
            .Take(16)
            .ToArray();
    }
}
