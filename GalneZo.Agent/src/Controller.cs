/*
 * Coordinates sign-in, the session token, inbox state and the proxy connection for the agent's
 * command surface. Dispatch is the entry point: snapshot, inbox and update_grant run without the
 * command gate, and every other command is serialized through one semaphore. State lives in two
 * places. Durable session data is in the protected store, and transient UI state is in an
 * in-memory view read and written only under its own lock. Connect, Stop and RecoverIfNeeded share
 * the connection and recovery tasks, so a recovery of a leftover proxy lease is never started
 * while a connection is running.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Agent;

public sealed partial class Controller
{
    private ProtectedStore store;
    private IControlApi api;
    private NativeCore core;
    /// <summary>
    /// commands lets only one gated Dispatch command run at a time; engine is held for the duration
    /// of each proxy recovery task.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1), engine = new(1, 1);
    private readonly object viewGate = new();
    /// <summary>
    /// Transient state such as connection state, login progress and revision counters. It is
    /// reached only through Present and Snapshot, both of which take viewGate.
    /// </summary>
    private JsonObject view = new()
    {
        ["state"] = "disconnected",
        ["version"] = Contracts.Version
    };
    /// <summary>
    /// Cancellation source for the running connection; it is replaced on each Connect and cancelled
    /// by Stop and by disconnect or logout.
    /// </summary>
    private CancellationTokenSource? connection;
    private Task? connectionTask, recoveryTask;
    private readonly object recoveryGate = new();
    /// <summary>
    /// nextRecovery is an Environment.TickCount64 deadline that throttles unforced recoveries;
    /// generation increments on every Connect and is handed to Run.
    /// </summary>
    private long nextRecovery, generation;
    /// <summary>
    /// Challenge hash of the last callback URI that completed a login, used to recognise the same
    /// callback arriving again.
    /// </summary>
    private string? completedCallbackHash;

    public Controller(ProtectedStore store, IControlApi api, NativeCore core) { this.store = store; this.api = api; this.core = core; }

    private void Present(Action<JsonObject> action)
    {
        lock (viewGate) action(view);
    }

    /// <summary>
    /// The store is read before taking viewGate, so the lock covers only the clone and the added
    /// fields, never store I/O.
    /// </summary>
    private JsonObject Snapshot()
    {
        var saved = store.Read();
        lock (viewGate)
        {
            var snapshot = (JsonObject)view.DeepClone();
            snapshot["signed_in"] = saved["token"] is not null;
            snapshot["account"] = saved["account"]?.DeepClone();
            snapshot["theme"] = saved["theme"]?.DeepClone() ?? JsonValue.Create("system");
            snapshot["language"] = saved["language"]?.DeepClone() ?? JsonValue.Create("en");
            snapshot["connection_mode"] = ConnectionMode.Stored(saved);
            // connectionTask?.IsCompleted != false is true when there is no task (null) or it has
            // finished, and false only while a connection is running. With a lease stored and no
            // connection, recovery is reported as required.
            snapshot["proxy_recovery_required"] = saved["proxy_lease"] is not null && connectionTask?.IsCompleted != false;
            return snapshot;
        }
    }

    public async Task<JsonObject> Dispatch(string command, JsonObject value, CancellationToken cancel, int peerSession = -1)
    {
        if (command == "snapshot")
        {
            // Unforced here, so repeated snapshot polling starts at most one recovery per 5000 ms.
            RecoverIfNeeded(peerSession);
            return Snapshot();
        }

        if (command == "inbox")
        {
            var requestToken = Token();
            // The language falls back to "en" when none is saved, and the same fallback is used by
            // begin_login and Snapshot.
            var savedLanguage = store.Read()["language"]?.GetValue<string>() ?? "en";
            var response = await api.Request("/mobile/v1/windows/inbox/?build=" + Updates.Build + "&lang=" + savedLanguage, requestToken, null, cancel);
            var scope = response["scope"]?.GetValue<string>() ?? "";
            // The scope must be exactly 64 ASCII hex characters; anything else, including a
            // missing scope (empty), is rejected before the store is touched.
            if (scope.Length != 64 || scope.Any(c => !Char.IsAsciiHexDigit(c))) throw new ClientFailure("invalid_response");
            store.Update(s =>
            {
                // The stored token is rechecked inside the update because a logout or new login
                // may have replaced it while the request was in flight.
                if (s["token"]?.GetValue<string>() != requestToken) throw new ClientFailure("authentication_required");
                // A different scope starts a fresh, empty seen list; the same scope keeps the ids
                // already marked read.
                if (s["inbox"]?["scope"]?.GetValue<string>() != scope)
                    s["inbox"] = new JsonObject { ["scope"] = scope, ["seen"] = new JsonArray() };
            });
            return new JsonObject
            {
                ["messages"] = response["messages"]?.DeepClone() ?? new JsonArray(),
                ["scope"] = scope,
                ["channel_ready"] = response["release"] is JsonObject,
                ["release"] = Updates.Release(response["release"]),
                ["seen"] = store.Read()["inbox"]?["seen"]?.DeepClone() ?? new JsonArray()
            };
        }

        if (command == "update_grant")
            return Updates.Grant(await api.Request("/mobile/v1/windows/update/grant/", Token(), new(), cancel));

        // Cancelling before waiting on the gate lets disconnect or logout interrupt a connect that
        // is holding commands, instead of queueing behind it.
        var mutating = command is "disconnect" or "logout";
        // A connect under the gate may have just disposed the source read here; Stop then cancels
        // the new one.
        if (mutating) try { connection?.Cancel(); } catch (ObjectDisposedException) { }
        await commands.WaitAsync(cancel);
        try
        {
            switch (command)
            {
                case "begin_login":
                    Present(s =>
                    {
                        s["login_state"] = "waiting";
                        s["login_error"] = null;
                    });
                    var verifier = Contracts.RandomSecret();
                    var state = Contracts.RandomSecret();
                    // The pending entry records the verifier, the state and the creation time,
                    // which complete_login later checks against a 900-second window.
                    store.Update(s => s["pending"] = new JsonObject { ["verifier"] = verifier, ["state"] = state, ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                    return new JsonObject { ["url"] = "https://galnezo.com/mobile/authorize/?client=windows&code_challenge=" + Contracts.Challenge(verifier) + "&state=" + state + "&lang=" + (store.Read()["language"]?.GetValue<string>() ?? "en") };
                case "complete_login":
                    var callbackHash = Contracts.Challenge(value["uri"]?.GetValue<string>() ?? "");
                    // A repeated callback after success (pending already removed by Adopt, same
                    // hash) returns a snapshot instead of failing. Token() still throws if that
                    // session is no longer valid.
                    if (store.Read()["pending"] is null && completedCallbackHash is not null && Contracts.Equal(completedCallbackHash, callbackHash)) { Token(); return Snapshot(); }
                    Present(s =>
                    {
                        s["login_state"] = "working";
                        s["login_error"] = null;
                    });
                    try
                    {
                        var callback = Contracts.ParseCallback(value["uri"]?.GetValue<string>() ?? "");
                        var pending = store.Read()["pending"];
                        // The login is treated as expired if no pending entry exists, the state
                        // differs, or the age is negative or over 900 s. For example, a callback
                        // 901 s after begin_login fails.
                        if (pending is null || !Contracts.Equal(pending["state"]!.GetValue<string>(), callback.State) ||
                            DateTimeOffset.UtcNow.ToUnixTimeSeconds() - pending["at"]!.GetValue<long>() is < 0 or > 900)
                            throw new ClientFailure("login_expired");
                        var exchanged = await api.Request("/mobile/v1/token/", null,
                            new() { ["client"] = "windows", ["code"] = callback.Code, ["code_verifier"] = pending["verifier"]!.DeepClone() }, cancel);
                        await Adopt(exchanged, cancel);
                        // Set only after Adopt succeeds, so a failed attempt never makes a later
                        // retry of the same URI look like a duplicate.
                        completedCallbackHash = callbackHash;
                        Present(s =>
                        {
                            s["login_state"] = "complete";
                            s["login_event"] = (s["login_event"]?.GetValue<long>() ?? 0) + 1;
                        });
                        // Not awaited, so the command returns without waiting for the
                        // acknowledgement, and its failures never reach the caller.
                        _ = AcknowledgeLogin(Token());
                    }
                    catch (Exception failure)
                    {
                        Present(s =>
                        {
                            s["login_state"] = "failed";
                            s["login_error"] = Contracts.Error(failure);
                            s["login_event"] = (s["login_event"]?.GetValue<long>() ?? 0) + 1;
                        });
                        // The view already shows the failure and the login_event counter has
                        // advanced; rethrowing still lets the authentication_required handler
                        // below clear the session.
                        throw;
                    }
                    break;
                case "activate":
                    var activation = Contracts.Activation(value["code"]?.GetValue<string>() ?? "");
                    await Adopt(await api.Request("/mobile/v1/activation/", null, new() { ["activation_code"] = activation }, cancel), cancel);
                    break;
                case "refresh":
                    var refreshToken = Token();
                    var account = await api.Request("/mobile/v1/account/", refreshToken, null, cancel);
                    store.Update(s => s["account"] = account.DeepClone());
                    // The refreshed account is stored first, so even when the account is no longer
                    // allowed and the connection is stopped, the snapshot shows the new account
                    // data.
                    if (!Contracts.Allowed(account, DateTimeOffset.UtcNow)) await Stop();
                    break;
                case "connect":
                    Connect(peerSession);
                    break;
                case "connection_mode":
                    var mode = ConnectionMode.Parse(value["mode"]?.GetValue<string>());
                    if (mode == ConnectionMode.Stored(store.Read())) return Snapshot();
                    // Captured before Stop so that a connection that was running is brought back
                    // under the new mode afterwards.
                    var restart = connectionTask is { IsCompleted: false };
                    await Stop();
                    RecoverIfNeeded(peerSession, true);
                    if (recoveryTask is not null) await recoveryTask;
                    // The mode is changed only once any leftover proxy lease has been restored; if
                    // the forced recovery left it in place, the change is refused.
                    if (store.Read()["proxy_lease"] is not null) throw new ClientFailure("proxy_restore_failed");
                    store.Update(s => s["connection_mode"] = mode);
                    if (restart) Connect(peerSession);
                    break;
                case "disconnect":
                    await Stop();
                    break;
                case "logout":
                    var previous = store.Read()["token"]?.GetValue<string>();
                    await Stop();
                    store.Update(s =>
                    {
                        s.Remove("token");
                        s.Remove("account");
                        s.Remove("pending");
                        s.Remove("expires");
                    });
                    Present(s => s["session_revision"] = (s["session_revision"]?.GetValue<long>() ?? 0) + 1);
                    // Local state is already cleared, so a failed server logout with the old token
                    // is ignored.
                    if (previous is not null) try { await api.Request("/mobile/v1/logout/", previous, new(), cancel); } catch (Exception) { }
                    break;
                case "preferences":
                    var theme = value["theme"]?.GetValue<string>();
                    var language = value["language"]?.GetValue<string>();
                    if (theme is not ("light" or "dark" or "system") || language is not ("en" or "zh" or "fa" or "ar")) throw new ClientFailure("invalid_request");
                    store.Update(s =>
                    {
                        s["theme"] = theme;
                        s["language"] = language;
                    });
                    break;
                case "mark_read":
                    Token();
                    // At most 50 ids per call, and each must pass Updates.NoticeId.
                    if (value["ids"] is not JsonArray ids || ids.Count > 50) throw new ClientFailure("invalid_request");
                    var seen = ids.Select(id => id?.GetValue<string>() ?? "").ToArray();
                    if (seen.Any(id => !Updates.NoticeId(id))) throw new ClientFailure("invalid_request");
                    store.Update(s =>
                    {
                        // The caller's scope must match the stored inbox scope, so marks made
                        // against a stale inbox listing are rejected.
                        if (s["inbox"] is not JsonObject inbox ||
                            !Contracts.Equal(inbox["scope"]?.GetValue<string>() ?? "", value["scope"]?.GetValue<string>() ?? ""))
                            throw new ClientFailure("invalid_request");
                        var retained = inbox["seen"]?.AsArray() ?? new JsonArray();
                        // Retained ids come first, duplicates are dropped and the newest 200 are
                        // kept. With 190 stored and 20 new distinct ids, 210 result and the 10
                        // oldest are dropped.
                        var next = retained.Select(id => id!.GetValue<string>()).Concat(seen).Distinct().TakeLast(200).ToArray();
                        inbox["seen"] = new JsonArray(next.Select(id => JsonValue.Create(id)).ToArray());
                    });
                    return new() { ["seen"] = store.Read()["inbox"]?["seen"]?.DeepClone() ?? new JsonArray() };
                default:
                    throw new ClientFailure("invalid_request");
            }
            return Snapshot();
        }
        catch (ClientFailure failure) when (failure.Code == "authentication_required")
        {
            // Any authentication failure inside the gated section stops the connection and drops
            // the token, account and expiry; the pending login is kept.
            await Stop();
            store.Update(s =>
            {
                s.Remove("token");
                s.Remove("account");
                s.Remove("expires");
            });
            throw;
        }
        finally { commands.Release(); }
    }

    private string Token()
    {
        var state = store.Read();
        var token = state["token"]?.GetValue<string>();
        // A token is usable only if it is present, matches TokenPattern and has an expiry later
        // than now; a missing expiry counts as 0 and fails.
        if (token is not null && Contracts.TokenPattern().IsMatch(token) &&
            (state["expires"]?.GetValue<long>() ?? 0) > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return token;
        throw new ClientFailure("authentication_required");
    }

    private async Task Adopt(JsonObject response, CancellationToken cancel)
    {
        var token = response["access_token"]?.GetValue<string>() ?? throw new ClientFailure("invalid_response");
        if (!Contracts.TokenPattern().IsMatch(token)) throw new ClientFailure("invalid_response");
        var expiresIn = response["expires_in"]?.GetValue<int>() ?? 0;
        // The lifetime must be between 1 and 2592000 seconds (30 days).
        if (expiresIn is < 1 or > 2592000) throw new ClientFailure("invalid_response");
        // The account is fetched with the new token before anything is stored, so a failure here
        // leaves the previous session untouched.
        var account = await api.Request("/mobile/v1/account/", token, null, cancel);
        var old = store.Read()["token"]?.GetValue<string>();
        // Stop runs before the token is swapped, so a connection started under the old session
        // does not outlive it.
        await Stop();
        store.Update(s =>
        {
            s["token"] = token;
            s["expires"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn;
            s["account"] = account.DeepClone();
            s.Remove("pending");
        });
        Present(s => s["session_revision"] = (s["session_revision"]?.GetValue<long>() ?? 0) + 1);
        // The replaced token is revoked best-effort, and only when it differs from the new one.
        if (old is not null && old != token) try { await api.Request("/mobile/v1/logout/", old, new(), cancel); } catch (Exception) { }
    }

    private async Task AcknowledgeLogin(string token)
    {
        // At most two attempts, each only while the stored token is still the one that logged in.
        // After a failed first attempt it waits one second before retrying.
        for (var attempt = 0; attempt < 2 && store.Read()["token"]?.GetValue<string>() == token; attempt++)
        {
            try { await api.Request("/mobile/v1/login-complete/", token, new(), CancellationToken.None); return; }
            catch (Exception) { if (attempt == 0) await Task.Delay(1000); }
        }
    }

    public async Task Stop()
    {
        connection?.Cancel();
        if (connectionTask is not null) await connectionTask;
        if (recoveryTask is not null) await recoveryTask;
        // Both tasks have been awaited, so a core that still reports Started is raised as a
        // failure and the view keeps its current state.
        if (core.Started) throw new ClientFailure("core_stop_failed");
        Present(s =>
        {
            s["state"] = "disconnected";
            s["response_ms"] = null;
            s["connected_at"] = null;
        });
    }
    /// <summary>
    /// Starts a connection unless one is already running; the token is validated first so a
    /// signed-out caller fails before any state changes.
    /// </summary>
    private void Connect(int peerSession)
    {
        Token();
        if (connectionTask is { IsCompleted: false }) return;
        // Forced so that a leftover proxy lease is restored regardless of the throttle; the
        // recovery task is started but not awaited here.
        RecoverIfNeeded(peerSession, true);
        connection?.Dispose();
        connection = new();
        var epoch = ++generation;
        var mode = ConnectionMode.Stored(store.Read());
        Present(s => { s["state"] = "connecting"; s["error"] = null; s["response_ms"] = null; });
        // Token() is read again here; Run gets the new generation number, the stored mode and the
        // new cancellation token.
        connectionTask = Run(epoch, Token(), mode, peerSession, connection.Token);
    }

    private void RecoverIfNeeded(int peerSession, bool force = false)
    {
        lock (recoveryGate)
        {
            // Nothing is started without a peer session (the default -1), without a stored lease,
            // or while a connection or another recovery is running.
            if (peerSession < 0 || store.Read()["proxy_lease"] is null
                || connectionTask is { IsCompleted: false }
                || recoveryTask is { IsCompleted: false }) return;
            // Unforced calls are throttled to one every 5000 ms of Environment.TickCount64; forced
            // calls skip the check but still push the next deadline out.
            if (!force && Environment.TickCount64 < nextRecovery) return;
            nextRecovery = Environment.TickCount64 + 5000;
            recoveryTask = Task.Run(async () =>
            {
                await engine.WaitAsync();
                // A failed restore shows up only as the view's error field; the exception does not
                // reach the caller.
                try { await UserProxySession.Recover(store, peerSession); }
                catch (Exception) { Present(s => s["error"] = "proxy_restore_failed"); }
                finally { engine.Release(); }
            });
        }
    }
}
