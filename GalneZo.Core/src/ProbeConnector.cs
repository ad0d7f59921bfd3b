/*
 * Races TCP-style connection attempts across a host's addresses and returns the first stream that
 * opens. Order deduplicates and caps the list, then alternates IPv4 and IPv6. Connect starts one
 * attempt per address, each delayed 250 ms more than the one before. The first success wins, and
 * later successes are disposed. Every attempt is awaited before Connect returns or throws.
 */
using System.Net;
using System.Net.Sockets;

namespace GalneZo.Core;

public static class ProbeConnector
{
    /// <summary>
    /// Keeps at most 16 distinct addresses and alternates families, IPv4 first. For example, [v4a,
    /// v4b, v6a] becomes [v4a, v6a, v4b]. Addresses of any other family are dropped.
    /// </summary>
    public static IPAddress[] Order(IEnumerable<IPAddress> addresses)
    {
        var ordered = addresses.Distinct().Take(16).ToArray();
        var ipv4 = new Queue<IPAddress>(ordered.Where(a => a.AddressFamily == AddressFamily.InterNetwork));
        var ipv6 = new Queue<IPAddress>(ordered.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6));
        var result = new List<IPAddress>();
        while (ipv4.Count + ipv6.Count > 0)
        {
            if (ipv4.TryDequeue(out var first)) result.Add(first);
            if (ipv6.TryDequeue(out var second)) result.Add(second);
        }
        return result.ToArray();
    }

    public static async Task<Stream> Connect(IEnumerable<IPAddress> addresses, Func<IPAddress, CancellationToken, Task<Stream>> connect, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var peers = Order(addresses);
        // An empty or all-unsupported address list fails at once rather than waiting on zero
        // tasks.
        if (peers.Length == 0) throw new ClientFailure("probe_failed");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var result = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Caller cancellation ends the wait on the result even while attempts are still sleeping
        // or connecting.
        using var registration = cancel.Register(() => result.TrySetCanceled(cancel));
        var remaining = peers.Length;
        var tasks = peers.Select(async (address, index) =>
        {
            try
            {
                // Attempt n waits n × 250 ms, so the third address starts at 500 ms unless a
                // winner has already cancelled the stop token.
                if (index > 0) await Task.Delay(TimeSpan.FromMilliseconds(index * 250), stop.Token);
                stop.Token.ThrowIfCancellationRequested();
                var stream = await connect(address, stop.Token);
                // Only the first stream to complete is kept; a losing stream is disposed so it
                // does not leak.
                if (!result.TrySetResult(stream)) stream.Dispose();
            }
            catch (Exception exception) when (exception is SocketException or IOException or OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                result.TrySetException(exception);
            }
            finally
            {
                // The last attempt to finish reports probe_failed, but this has no effect if a
                // result or exception was already set.
                if (Interlocked.Decrement(ref remaining) == 0) result.TrySetException(new ClientFailure("probe_failed"));
            }
        }).ToArray();
        Stream? winner = null;
        try
        {
            winner = await result.Task;
            stop.Cancel();
            await Task.WhenAll(tasks);
            // If the caller cancelled while losers were draining, the winning stream is disposed
            // by the catch below and cancellation propagates.
            cancel.ThrowIfCancellationRequested();
            return winner;
        }
        catch
        {
            winner?.Dispose();
            throw;
        }
        finally
        {
            stop.Cancel();
            await Task.WhenAll(tasks);
        }
    }
}
