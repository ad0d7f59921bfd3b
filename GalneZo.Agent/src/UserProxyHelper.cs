/*
 * Runs both ends of a named-pipe protocol that temporarily points the interactive user's WinInet
 * proxy at a local port and later puts it back. UserProxySession runs in the agent: it owns the
 * pipe server, attaches one helper process from the expected session, records a lease in
 * ProtectedStore, asks the helper to apply the proxy, and pings it every second.
 * UserProxyHelper.Run is the helper loop in the user's process: it answers snapshot, apply,
 * recover, ping and restore requests one line at a time, and restores the saved settings whenever
 * it leaves. WinInetProxy does the actual read and write through per-connection WinInet options.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using GalneZo.Core;
using Microsoft.Win32;

namespace GalneZo.Agent;

/// <summary>
/// Helper side of the protocol. Each request gets exactly one reply carrying the same id, and any
/// failure ends the conversation.
/// </summary>
public static class UserProxyHelper {
    public const string PipeName = "GalneZo.Windows.UserProxy.v1";

    /// <summary>
    /// The process must run as the ProtectedStore owner and must connect to a verified server
    /// within 10 seconds. Each request must arrive within 6 seconds, or the read is cancelled and
    /// the loop exits through the finally block, which restores the proxy. The session's one-second
    /// heartbeat keeps that window open.
    /// </summary>
    public static async Task Run() {
        Installation.VerifyRoot(false);
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User?.Value != ProtectedStore.OwnerSid)
            throw new ClientFailure("local_service_forbidden");
        // The Identification level lets the server identify this client without being able to act
        // as it.
        using var pipe = new NamedPipeClientStream(
            ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification
        );
        using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            await pipe.ConnectAsync(deadline.Token);
        Ipc.VerifyServer(pipe);
        var settings = new WinInetProxy();
        ProxySettings? before = null, applied = null;
        try {
            while (true) {
                // One deadline covers both reading this request and writing its reply.
                using var frame = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                string? raw = await Ipc.ReadLine(pipe, 65536, frame.Token);
                // A null line means the server closed the pipe; returning still runs the restore
                // in finally.
                if (raw == null) return;
                var request = JsonNode
                                  .Parse(
                                      raw,
                                      documentOptions: new() { MaxDepth = 6 }
                                  )!
                                  .AsObject();
                int id = request["id"]!.GetValue<int>();
                // Ids must be positive because the server numbers requests from 1. A bad id throws
                // outside the inner try, so no reply is sent and the loop ends.
                if (id <= 0) throw new ClientFailure("invalid_request");
                bool close = false;
                JsonObject envelope;
                try {
                    switch (request["command"]?.GetValue<string>()) {
                    case "snapshot":
                        envelope = new() { ["settings"] = settings.Read().Json() };
                        break;
                    case "apply":
                        // Apply is accepted once per connection. Before and applied are set before
                        // ProxyLease.Apply runs, so if Apply throws, the finally block still
                        // attempts a restore.
                        if (before != null) throw new ClientFailure("invalid_request");
                        before = ProxySettings.Read(request["before"]);
                        applied = ProxySettings.Local(request["port"]!.GetValue<int>());
                        ProxyLease.Apply(settings, before, applied);
                        envelope = new();
                        break;
                    // Recover puts back settings that an earlier session left applied. It then
                    // clears its state so the finally block does not restore a second time, and it
                    // closes the connection.
                    case "recover":
                        if (before != null) throw new ClientFailure("invalid_request");
                        before = ProxySettings.Read(request["before"]);
                        applied = ProxySettings.Read(request["applied"]);
                        ProxySettings.RequireLocal(applied);
                        ProxyLease.Restore(settings, before, applied);
                        before = applied = null;
                        envelope = new();
                        close = true;
                        break;
                    case "ping":
                        // Ping fails if nothing has been applied yet or if the live settings no
                        // longer equal what was applied. This is how an outside change to the
                        // proxy reaches the agent.
                        if (applied == null || settings.Read() != applied)
                            throw new ClientFailure("proxy_settings_changed");
                        envelope = new();
                        break;
                    case "restore":
                        // Restore with nothing applied still succeeds and closes the connection,
                        // so it is safe to send on any teardown.
                        if (before != null && applied != null)
                            ProxyLease.Restore(settings, before, applied);
                        before = applied = null;
                        envelope = new();
                        close = true;
                        break;
                    default:
                        throw new ClientFailure("invalid_request");
                    }
                    envelope["ok"] = true;
                }
                catch (Exception error) {
                    // Any error, including unknown commands, becomes an ok=false reply and ends
                    // the loop after that reply is written.
                    envelope = new() { ["ok"] = false, ["error"] = Contracts.Error(error) };
                    close = true;
                }
                envelope["id"] = id;
                await Ipc.Write(pipe, envelope.ToJsonString(), frame.Token);
                if (close) return;
            }
        }
        finally {
            // Covers pipe loss, timeouts and parse errors: a proxy that is still applied is always
            // restored on the way out.
            if (before != null && applied != null) ProxyLease.Restore(settings, before, applied);
        }
    }
}

/// <summary>
/// Agent side of one helper connection. Open, AssertOwned and DisposeAsync are the public
/// lifecycle; Recover is a separate one-shot repair.
/// </summary>
public sealed class UserProxySession : IAsyncDisposable {
    readonly ProtectedStore store;
    readonly NamedPipeServerStream pipe;
    /// <summary>
    /// Serialises Send so heartbeat pings and the final restore never interleave lines on the pipe.
    /// </summary>
    readonly SemaphoreSlim wire = new(1, 1);
    readonly CancellationTokenSource pulseStop = new();
    /// <summary>
    /// Identifies this session's lease in the store, so removals only ever delete the lease this
    /// session wrote.
    /// </summary>
    readonly string id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Completed by Heartbeat when the helper stops acknowledging. Continuations run asynchronously
    /// so waiters never run inline on the heartbeat task.
    /// </summary>
    readonly TaskCompletionSource lost =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    Task? pulse;
    Process? helper;
    bool applied, closed, verified;
    int requestId;
    long lastAcknowledged;
    /// <summary>
    /// Error reported by AssertOwned. It stays proxy_helper_unavailable unless Heartbeat saw
    /// proxy_settings_changed.
    /// </summary>
    string failure = "proxy_helper_unavailable";
    public Task Lost => lost.Task;

    /// <summary>
    /// Creates a single-instance server with FirstPipeInstance, so construction fails if another
    /// process already owns the pipe name.
    /// </summary>
    UserProxySession(ProtectedStore store) {
        this.store = store;
        // HandleInheritability.None keeps the already-connected proxy helper from
        // inheriting and pinning this single client endpoint through Agent restart.
        pipe = NamedPipeServerStreamAcl.Create(
            UserProxyHelper.PipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            8192,
            65536,
            Security(),
            HandleInheritability.None,
            0
        );
    }

    /// <summary>
    /// The security of the agent's pipe servers, this one and the service's control pipe.
    /// </summary>
    internal static PipeSecurity Security() {
        // Network logons are denied outright. Local System gets full control and the store owner
        // gets read/write only, which is enough for the helper to connect and exchange lines.
        var security = new PipeSecurity();
        security.AddAccessRule(
            new(
                new SecurityIdentifier(
                    WellKnownSidType.NetworkSid,
                    null
                ),
                PipeAccessRights.FullControl,
                AccessControlType.Deny
            )
        );
        security.AddAccessRule(
            new(
                new SecurityIdentifier(
                    WellKnownSidType.LocalSystemSid,
                    null
                ),
                PipeAccessRights.FullControl,
                AccessControlType.Allow
            )
        );
        security.AddAccessRule(
            new(
                new SecurityIdentifier(ProtectedStore.OwnerSid),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow
            )
        );
        return security;
    }

    /// <summary>
    /// Accepts the first client within 9 seconds and rejects it unless its verified session matches
    /// the requested one. A negative session means there is no user session to attach to.
    /// </summary>
    async Task Attach(int session, CancellationToken cancel) {
        if (session < 0) throw new ClientFailure("proxy_helper_unavailable");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(9));
        await pipe.WaitForConnectionAsync(deadline.Token);
        var peer = Ipc.Verify(pipe);
        if (peer.Session != session) throw new ClientFailure("client_session_forbidden");
        helper = Process.GetProcessById(checked((int)peer.Pid));
        // Reading SafeHandle makes the Process open its handle now, so WaitForHelper later waits
        // on this peer.
        _ = helper.SafeHandle;
        verified = true;
    }

    /// <summary>
    /// Sends one request and reads one reply under a 4-second deadline that also covers waiting for
    /// the semaphore. Ids count up from 1; checked arithmetic throws rather than wrapping past
    /// int.MaxValue.
    /// </summary>
    async Task<JsonObject> Send(JsonObject request, CancellationToken cancel) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(4));
        await wire.WaitAsync(deadline.Token);
        try {
            if (!verified) throw new ClientFailure("client_process_forbidden");
            int expected = checked(++requestId);
            request["id"] = expected;
            await Ipc.Write(pipe, request.ToJsonString(), deadline.Token);
            // A closed pipe becomes an empty object, which fails the id check below.
            string raw = await Ipc.ReadLine(pipe, 65536, deadline.Token) ?? "{}";
            var envelope = JsonNode
                               .Parse(
                                   raw,
                                   documentOptions: new() { MaxDepth = 6 }
                               )!
                               .AsObject();
            if (envelope["id"]?.GetValue<int>() != expected)
                throw new ClientFailure("proxy_helper_unavailable");
            // Only the three helper errors that the agent acts on are passed through; any other
            // helper error becomes proxy_helper_unavailable.
            if (envelope["ok"]?.GetValue<bool>() != true) {
                string? error = envelope["error"]?.GetValue<string>();
                throw new ClientFailure(
                    error is "proxy_settings_changed" or "proxy_settings_unavailable"
                      or "proxy_restore_failed"
                      ? error
                      : "proxy_helper_unavailable"
                );
            }
            return envelope;
        }
        finally {
            wire.Release();
        }
    }

    /// <summary>
    /// Order matters here: attach, snapshot the user's current settings, persist the lease, and
    /// only then apply. A crash after apply therefore always leaves a lease for Recover. Any
    /// failure disposes the session, which asks the helper to restore.
    /// </summary>
    public static async Task<UserProxySession> Open(
        ProtectedStore store,
        int session,
        int port,
        CancellationToken cancel
    ) {
        var result = new UserProxySession(store);
        try {
            await result.Attach(session, cancel);
            var snapshot = await result.Send(
                               new() { ["command"] = "snapshot" },
                               cancel
                           );
            var before = ProxySettings.Read(snapshot["settings"]);
            var target = ProxySettings.Local(port);
            // An existing lease means an earlier session was never cleaned up. Open refuses to
            // stack a second lease on top of it and fails with proxy_restore_failed.
            store.Update(s => {
                if (s["proxy_lease"] != null) throw new ClientFailure("proxy_restore_failed");
                s["proxy_lease"] = new JsonObject {
                    ["id"] = result.id,
                    ["before"] = before.Json(),
                    ["applied"] = target.Json()
                };
            });
            await result.Send(
                new() {
                    ["command"] = "apply",
                    ["port"] = port,
                    ["before"] = before.Json()
                },
                cancel
            );
            result.applied = true;
            // Seeds the acknowledgement time so AssertOwned passes before the first ping returns.
            Volatile.Write(ref result.lastAcknowledged, Stopwatch.GetTimestamp());
            result.pulse = result.Heartbeat();
            return result;
        }
        catch {
            await result.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Replays a persisted lease through a fresh helper. The lease is removed only if its id is
    /// unchanged, so a newer lease written meanwhile survives.
    /// </summary>
    public static async Task Recover(
        ProtectedStore store,
        int session,
        CancellationToken cancel = default
    ) {
        var lease = store.Read()["proxy_lease"]?.AsObject();
        if (lease == null) return;
        var before = ProxySettings.Read(lease["before"]);
        var applied = ProxySettings.Read(lease["applied"]);
        // Recovery only ever restores over a local-port proxy, so a lease holding any other
        // applied value is rejected before the helper is contacted.
        ProxySettings.RequireLocal(applied);
        var repair = new UserProxySession(store);
        try {
            await repair.Attach(session, cancel);
            await repair.Send(
                new() {
                    ["command"] = "recover",
                    ["before"] = before.Json(),
                    ["applied"] = applied.Json()
                },
                cancel
            );
            store.Update(s => {
                if (s["proxy_lease"]?["id"]?.GetValue<string>()
                    == lease["id"]?.GetValue<string>())
                    s.Remove("proxy_lease");
            });
            // The helper closes after recover. Marking the session closed makes DisposeAsync skip
            // the restore command and just free resources after this wait for the helper to exit.
            repair.closed = true;
            repair.pipe.Dispose();
            await repair.WaitForHelper();
        }
        finally {
            await repair.DisposeAsync();
        }
    }

    /// <summary>
    /// Pings once a second with no outside cancellation; each ping still has Send's own 4-second
    /// limit. Only cancellation through pulseStop counts as a normal stop. A timeout or any other
    /// failure marks the session lost.
    /// </summary>
    async Task Heartbeat() {
        try {
            while (true) {
                await Task.Delay(1000, pulseStop.Token);
                await Send(new() { ["command"] = "ping" }, CancellationToken.None);
                Volatile.Write(ref lastAcknowledged, Stopwatch.GetTimestamp());
            }
        }
        catch (OperationCanceledException) when (pulseStop.IsCancellationRequested) {
            return;
        }
        catch (Exception error) {
            // Collapses every failure except an outside settings change into
            // proxy_helper_unavailable.
            failure = Contracts.Error(error) == "proxy_settings_changed"
                          ? "proxy_settings_changed"
                          : "proxy_helper_unavailable";
            lost.TrySetResult();
        }
    }

    /// <summary>
    /// Throws unless the proxy is applied, the session is open, and a ping was acknowledged within
    /// 5 seconds. For example, with the last ack at t, the next ping starts near t+1 and may block
    /// until t+5. A check at t+5.1 already fails, even before Heartbeat records the loss.
    /// </summary>
    public void AssertOwned() {
        if (
            closed || !applied || Lost.IsCompleted
            || Stopwatch.GetElapsedTime(Volatile.Read(ref lastAcknowledged))
                > TimeSpan.FromSeconds(5)
        )
            throw new ClientFailure(failure);
    }

    /// <summary>
    /// Gives the helper up to 5 seconds to exit and ignores the timeout.
    /// </summary>
    async Task WaitForHelper() {
        if (helper == null) return;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try {
            await helper.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A second call, or a call after Recover, only frees the remaining disposables. The first call
    /// stops the heartbeat and waits for it to end before sending restore, so the two never compete
    /// for the pipe.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (closed) {
            helper?.Dispose();
            pulseStop.Dispose();
            wire.Dispose();
            return;
        }
        closed = true;
        pulseStop.Cancel();
        if (pulse != null) await pulse;
        try {
            if (verified && pipe.IsConnected) {
                await Send(new() { ["command"] = "restore" }, CancellationToken.None);
                // The lease is dropped only after the helper confirmed the restore.
                store.Update(s => {
                    if (s["proxy_lease"]?["id"]?.GetValue<string>() == id)
                        s.Remove("proxy_lease");
                });
            }
        }
        catch (Exception) {
            // Keep the persisted lease intact; a later Recover repairs it.
        }
        finally {
            // Closing the pipe also makes a still-running helper see end of stream and restore on
            // its own before this waits for it to exit.
            pipe.Dispose();
            await WaitForHelper();
            helper?.Dispose();
            pulseStop.Dispose();
            wire.Dispose();
        }
    }
}

/// <summary>
/// Reads and writes the current user's per-connection proxy options through WinInet, using four
/// option slots. Slot 0 holds the flags and slots 1 to 3 hold kinds 2, 3 and 4, which Write fills
/// from Server, Bypass and AutoUrl in that order.
/// </summary>
public sealed class WinInetProxy : IUserProxySettings {
    const int flags = 1, flagsUi = 10, connection = 75, propertyChanged = 95, refresh = 37;

    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    static extern bool Query(nint handle, int option, ref Options list, ref int size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    static extern bool Set(nint handle, int option, ref Options list, int size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    static extern bool Notify(nint handle, int option, nint value, int size);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
    static extern nint GlobalFree(nint value);

    /// <summary>
    /// Refuses to run as Local System, so settings are only ever touched in a real user's context.
    /// </summary>
    static void UserOnly() {
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User == null || identity.User.IsWellKnown(WellKnownSidType.LocalSystemSid))
            throw new ClientFailure("proxy_settings_unavailable");
    }

    public ProxySettings Read() {
        UserOnly();
        int stride = Marshal.SizeOf<Option>();
        var items = Marshal.AllocHGlobal(stride * 4);
        try {
            // Each slot is written whole with a zero Value. If the query fails, the text pointers
            // stay zero and the finally block frees nothing.
            for (int i = 0; i < 4; i++)
                Marshal.StructureToPtr(
                    new Option() { Kind = (uint)(i == 0 ? flagsUi : i + 1) },
                    items + i * stride,
                    false
                );
            var query = new Options {
                Size = Marshal.SizeOf<Options>(),
                Count = 4,
                Items = items
            };
            int size = query.Size;
            // A zero connection handle and the zero Connection field in Options address the
            // default connection options.
            if (!Query(nint.Zero, connection, ref query, ref size))
                throw new ClientFailure("proxy_settings_unavailable");
            // The result is rebuilt through ProxySettings.Read, so it passes the same checks as
            // settings parsed from pipe requests.
            return ProxySettings.Read(
                new ProxySettings(
                    Marshal.PtrToStructure<Option>(items).Value.Number,
                    Text(1),
                    Text(2),
                    Text(3)
                )
                    .Json()
            );
        }
        finally {
            // WinInet allocates the returned strings; each non-null one is released with
            // GlobalFree.
            for (int i = 1; i < 4; i++) {
                nint text = Marshal.PtrToStructure<Option>(items + i * stride).Value.Text;
                if (text != nint.Zero) GlobalFree(text);
            }
            Marshal.FreeHGlobal(items);
        }

        string Text(int i) =>
            Marshal.PtrToStringUni(Marshal.PtrToStructure<Option>(items + i * stride).Value.Text)
            ?? "";
    }

    public void Write(ProxySettings value) {
        UserOnly();
        // Validates the value before any unmanaged memory is allocated.
        _ = ProxySettings.Read(value.Json());
        int stride = Marshal.SizeOf<Option>();
        var items = Marshal.AllocHGlobal(stride * 4);
        var strings = new[] { value.Server, value.Bypass, value.AutoUrl }
                          .Select(Marshal.StringToHGlobalUni)
                          .ToArray();
        try {
            Marshal.StructureToPtr(
                new Option() { Kind = flags, Value = new() { Number = value.Flags } },
                items,
                false
            );
            for (int i = 1; i < 4; i++)
                Marshal.StructureToPtr(
                    new Option() { Kind = (uint)(i + 1), Value = new() { Text = strings[i - 1] } },
                    items + i * stride,
                    false
                );
            var set = new Options { Size = Marshal.SizeOf<Options>(), Count = 4, Items = items };
            // After the write, WinInet is notified of the change and refreshed. A failure at any
            // of the three calls reports proxy_settings_unavailable.
            if (!Set(nint.Zero, connection, ref set, set.Size)
                || !Notify(nint.Zero, propertyChanged, nint.Zero, 0)
                || !Notify(nint.Zero, refresh, nint.Zero, 0))
                throw new ClientFailure("proxy_settings_unavailable");
        }
        finally {
            // These strings come from StringToHGlobalUni, so they are freed with FreeHGlobal,
            // unlike the GlobalFree used in Read.
            foreach (var text in strings) Marshal.FreeHGlobal(text);
            Marshal.FreeHGlobal(items);
        }
    }

    public struct Option {
        public uint Kind;
        public Value Value;
    }

    /// <summary>
    /// Mirrors the WinInet per-connection option list in field order; Size must be the structure's
    /// own size.
    /// </summary>
    public struct Options {
        public int Size;
        public nint Connection;
        public int Count;
        public int Error;
        public nint Items;
    }

    /// <summary>
    /// Union of the option value forms. The 8-byte FileTime member makes every slot wide enough for
    /// a pointer on any platform.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Value {
        [FieldOffset(0)] public uint Number;
        [FieldOffset(0)] public nint Text;
        [FieldOffset(0)] public long FileTime;
    }
}
