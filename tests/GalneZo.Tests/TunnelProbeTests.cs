/*
 * TunnelProbe.FailureReason keeps a ClientFailure's own code and maps HttpRequestException to
 * service_unavailable. A TaskCanceledException becomes canceled only when the caller's token is
 * canceled; otherwise it counts as timeout.
 */
using GalneZo.Agent;
using GalneZo.Core;

namespace GalneZo.Tests;

public class TunnelProbeTests
{
    [Fact]
    public void FailureReasonTellsCancellationFromTimeout()
    {
        Assert.Equal("probe_failed", TunnelProbe.FailureReason(new ClientFailure("probe_failed"), CancellationToken.None));
        Assert.Equal("service_unavailable", TunnelProbe.FailureReason(new HttpRequestException(), CancellationToken.None));
        Assert.Equal("canceled", TunnelProbe.FailureReason(new TaskCanceledException(), new CancellationToken(true)));
        Assert.Equal("timeout", TunnelProbe.FailureReason(new TaskCanceledException(), CancellationToken.None));
    }
}
