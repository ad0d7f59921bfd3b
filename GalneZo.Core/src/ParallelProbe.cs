/*
 * Runs the proxy and tunnel checks concurrently on one linked token, cancels the other check if
 * either throws, and returns only the tunnel result once both finish without error.
 */
namespace GalneZo.Core;

public static class ParallelProbe {
  public static async Task<int> Verify(Func<CancellationToken, Task<int>> proxy,
      Func<CancellationToken, Task<int>> tun, CancellationToken cancel) {
    using CancellationTokenSource pair = CancellationTokenSource.CreateLinkedTokenSource(cancel);
    async Task<int> RunCheck(Func<CancellationToken, Task<int>> check) {
      try { return await check(pair.Token); } catch { pair.Cancel(); throw; }
    }
    Task<int> proxyCheck = RunCheck(proxy), tunCheck = RunCheck(tun);
    await Task.WhenAll(proxyCheck, tunCheck);
    cancel.ThrowIfCancellationRequested();
    return await tunCheck;
  }
}
