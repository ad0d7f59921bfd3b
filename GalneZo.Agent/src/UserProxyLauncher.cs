/*
 * Starts at most one hidden helper child, GalneZo.Agent.exe with --user-proxy from the protected
 * store root, with start and release serialized by a lock.
 */
using System.Diagnostics;
using System.Security.Principal;
using GalneZo.Core;

namespace GalneZo.Agent;

public sealed class UserProxyLauncher : IDisposable
{
    private readonly object gate = new();
    private Process? process;

    /// <summary>
    /// Returns at once while the child still runs, releasing an exited one first; a new start
    /// requires a verified installation and the current user to be the store owner.
    /// </summary>
    public void Start()
    {
        lock (gate) {
            if (process is { HasExited: false }) return;
            process?.Dispose();
            process = null;
            Installation.VerifyRoot(false);
            using var current = WindowsIdentity.GetCurrent();
            if (current.User?.Value != ProtectedStore.OwnerSid)
                throw new ClientFailure("local_service_forbidden");
            var startInfo = new ProcessStartInfo(
                Path.Combine(ProtectedStore.Root, "GalneZo.Agent.exe")) {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = ProtectedStore.Root };
            startInfo.ArgumentList.Add("--user-proxy");
            process = Process.Start(startInfo) ??
                throw new ClientFailure("proxy_helper_unavailable");
        }
    }

    /// <summary>
    /// Releases only the Process object; the child keeps running.
    /// </summary>
    public void Dispose()
    {
        lock (gate) {
            process?.Dispose();
            process = null;
        }
    }
}
