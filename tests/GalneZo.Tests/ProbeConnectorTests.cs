/*
 * Checks ProbeConnector: Order interleaves address families and drops duplicates, and Connect
 * races the attempts, returns the first stream that connects, skips socket and IO failures, gives
 * probe_failed when every attempt fails, lets any other exception end the race, and disposes a
 * stream that arrives after the winner.
 */
using System.Net;
using System.Net.Sockets;
using GalneZo.Core;

namespace GalneZo.Tests;

public class ProbeConnectorTests
{
    private static readonly IPAddress First = IPAddress.Parse("192.0.2.1"), Second = IPAddress.Parse("192.0.2.2"),
        Six = IPAddress.Parse("2001:db8::1");

    [Fact]
    public async Task ReturnsTheFirstStreamThatConnects()
    {
        var stream = new MemoryStream();
        // The first address is refused, so the second address's stream wins.
        var winner = await ProbeConnector.Connect([First, Second], (address, _) => address.Equals(First)
            ? Task.FromException<Stream>(new SocketException((int)SocketError.ConnectionRefused))
            : Task.FromResult<Stream>(stream), CancellationToken.None);
        Assert.Same(stream, winner);
    }

    [Fact]
    public void OrderInterleavesFamiliesWithoutDuplicates() =>
        Assert.Equal([First, Six, Second], ProbeConnector.Order([First, Second, First, Six]));

    [Fact]
    public async Task EveryAttemptFailingGivesProbeFailed()
    {
        var failure = await Assert.ThrowsAsync<ClientFailure>(() => ProbeConnector.Connect([First, Six],
            (_, _) => Task.FromException<Stream>(new IOException()), CancellationToken.None));
        Assert.Equal("probe_failed", failure.Code);
    }

    [Fact]
    public async Task UnexpectedExceptionEndsTheRace()
    {
        // An InvalidOperationException is not treated as a connection failure: it ends Connect
        // even while the second attempt is still pending.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProbeConnector.Connect([First, Second],
            async (address, cancel) =>
            {
                if (address.Equals(First)) throw new InvalidOperationException();
                await Task.Delay(Timeout.Infinite, cancel);
                return new MemoryStream();
            }, CancellationToken.None));
    }

    [Fact]
    public async Task LateStreamIsDisposed()
    {
        MemoryStream late = new(), early = new();
        var winner = await ProbeConnector.Connect([First, Second], async (address, _) =>
        {
            // The first attempt ignores cancellation and connects after the second one has won.
            if (!address.Equals(First)) return early;
            await Task.Delay(500);
            return late;
        }, CancellationToken.None);
        Assert.Same(early, winner);
        // A disposed MemoryStream reports CanRead false, which shows that the late stream was
        // disposed after the winner had been returned.
        Assert.False(late.CanRead);
    }
}
