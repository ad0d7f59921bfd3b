using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using GalneZo.Core;
using Microsoft.Win32.SafeHandles;

namespace GalneZo.Agent;

/// <summary>
/// Newline-delimited UTF-8 lines over the agent's named pipes, and the checks of who is on the
/// other end.
/// </summary>
public static class Ipc
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint process, out int session);

    /// <summary>
    /// Reads one byte at a time so nothing after the newline is taken from the pipe; null means the
    /// pipe ended first.
    /// </summary>
    public static async Task<string?> ReadLine(PipeStream pipe, int limit, CancellationToken cancel)
    {
        using var line = new MemoryStream();
        var one = new byte[1];
        while (await pipe.ReadAsync(one, cancel) != 0)
        {
            if (one[0] == '\n') return Encoding.UTF8.GetString(line.ToArray());
            if (line.Length >= limit) throw new ClientFailure("invalid_request");
            line.WriteByte(one[0]);
        }
        return null;
    }

    public static async Task Write(PipeStream pipe, string line, CancellationToken cancel)
    {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), cancel);
        await pipe.FlushAsync(cancel);
    }

    /// <summary>
    /// The client must be this installation's agent executable.
    /// </summary>
    public static (uint Pid, int Session) Verify(NamedPipeServerStream pipe)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) || !ProcessIdToSessionId(pid, out var session))
            throw new ClientFailure("client_process_forbidden");
        using var process = Process.GetProcessById(checked((int)pid));
        if (!string.Equals(process.MainModule?.FileName, Path.Combine(ProtectedStore.Root, "GalneZo.Agent.exe"),
                StringComparison.OrdinalIgnoreCase))
            throw new ClientFailure("client_process_forbidden");
        return (pid, session);
    }

    public static void VerifyServer(NamedPipeClientStream pipe)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid))
            throw new ClientFailure("local_service_unavailable");
        ServiceIdentity.Verify(pid);
    }
}
