using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Agent;

public sealed partial class Controller
{
    /// <summary>
    /// Brings the engine up, checks it end to end and keeps checking it until cancelled. It never
    /// throws, since Stop awaits it, and it changes the view only while its epoch is current.
    /// </summary>
    private async Task Run(long epoch, string token, string mode, int peerSession, CancellationToken cancel)
    {
        void Publish(Action<JsonObject> change) => Present(s => { if (epoch == generation) change(s); });
        // Connect forces a recovery of an older proxy lease just before this run, and that
        // recovery takes the engine gate from a pool thread, so it is let through first.
        if (recoveryTask is not null) await recoveryTask;
        try { await engine.WaitAsync(cancel); }
        catch (OperationCanceledException) { return; }
        UserProxySession? proxy = null;
        TunnelProbe? probe = null;
        try
        {
            var connection = await api.Request("/mobile/v1/windows/connection/", token, null, cancel);
            var socksPort = FreePort();
            var httpPort = mode == ConnectionMode.Proxy ? FreePort() : 0;
            var user = Contracts.RandomSecret();
            var password = Contracts.RandomSecret();
            var config = TunnelConfiguration.Build(connection, socksPort, user, password, mode, httpPort);
            var endpoints = new ProbeEndpoints();
            // The probe host is resolved before the tunnel takes the routes.
            var prime = endpoints.Prime(cancel);
            var relay = await RelayBootstrap.Prepare(config, cancel);
            relay.Apply(config);
            await prime;
            Publish(s => s["bootstrap"] = new JsonObject
            {
                ["relay_status"] = relay.Status,
                ["relay_ms"] = relay.ElapsedMilliseconds,
                ["relay_addresses"] = relay.AddressCount,
                ["prime_ms"] = endpoints.PrimeMilliseconds,
                ["prime_count"] = endpoints.PrimeCount
            });
            core.Start(config);
            if (mode == ConnectionMode.Proxy) proxy = await UserProxySession.Open(store, peerSession, httpPort, cancel);
            probe = new TunnelProbe(socksPort, user, password, endpoints,
                data => Publish(s => s["diagnostics"] = data), mode, httpPort);
            int responseMs;
            // Routes and listeners may take a moment to appear: up to 40 tries, 500 ms apart.
            for (var attempt = 1; ; attempt++)
            {
                try { responseMs = await probe.Check(cancel); break; }
                catch (ClientFailure failure) when (failure.Code == "route_not_ready" && attempt < 40) { await Task.Delay(500, cancel); }
            }
            probe.FreezeDiagnostics();
            Publish(s =>
            {
                s["state"] = "connected";
                s["response_ms"] = responseMs;
                s["connected_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            });
            while (true)
            {
                var wait = Task.Delay(5000, cancel);
                await (proxy is null ? wait : Task.WhenAny(wait, proxy.Lost));
                proxy?.AssertOwned();
                var measured = await probe.Measure(cancel);
                Publish(s => s["response_ms"] = measured);
            }
        }
        catch (Exception failure) when (!cancel.IsCancellationRequested)
        {
            Publish(s =>
            {
                s["state"] = "disconnected";
                s["error"] = TunnelProbe.FailureReason(failure, cancel);
                s["response_ms"] = null;
                s["connected_at"] = null;
            });
        }
        // A cancellation publishes nothing: Stop resets the view.
        catch (Exception) { }
        finally
        {
            if (proxy is not null) await proxy.DisposeAsync();
            probe?.Dispose();
            core.Stop();
            engine.Release();
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
