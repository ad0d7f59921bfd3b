/*
 * Checks ParallelProbe.Verify: the result comes from the second check, and a failure of the first
 * check cancels the second and is rethrown.
 */
using GalneZo.Core;

namespace GalneZo.Tests;

public class ParallelProbeTests
{
    [Fact]
    public async Task ReturnsTheTunResult() =>
        Assert.Equal(20, await ParallelProbe.Verify(_ => Task.FromResult(10), _ => Task.FromResult(20), CancellationToken.None));

    [Fact]
    public async Task FailingCheckCancelsTheOther()
    {
        var tunCancelled = false;
        var failure = await Assert.ThrowsAsync<ClientFailure>(() => ParallelProbe.Verify(
            async _ => { await Task.Yield(); throw new ClientFailure("probe_failed"); },
            async cancel =>
            {
                // This check waits until it is cancelled and records that it was.
                try { await Task.Delay(Timeout.Infinite, cancel); }
                catch (OperationCanceledException) { tunCancelled = true; throw; }
                return 0;
            }, CancellationToken.None));
        Assert.Equal("probe_failed", failure.Code);
        Assert.True(tunCancelled);
    }
}
