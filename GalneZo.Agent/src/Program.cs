/*
 * Main picks one role from the command line: run as the Windows service, bridge the desktop
 * client's standard input and output to the service, run the user proxy helper, create the private
 * directory, or prepare an update; any other arguments return exit code 2. AgentService checks the
 * installation, builds one Controller and accepts pipe connections in a loop, and each connection
 * gets its own task that verifies the client process, reads one request line, dispatches it and
 * writes one reply line. The bridge opens a fresh pipe per request and verifies the server before
 * writing anything.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Agent;

public static class Program
{
    public const string PipeName = "GalneZo.Windows.Agent.v1";

    public static async Task<int> Main(string[] args)
    {
        // List patterns match the whole array, so a known flag followed by extra arguments falls
        // through to default.
        switch (args)
        {
            case ["--service"]:
                ServiceBase.Run(new AgentService());
                break;
            case []:
                await Bridge();
                break;
            case ["--user-proxy"]:
                await UserProxyHelper.Run();
                break;
            case ["--install"]:
                ProtectedStore.CreatePrivateDirectory();
                break;
            // The folder is bound from the second argument; only this exact two-element shape
            // matches.
            case ["--prepare-update", var folder]:
                UpdatePreparation.Run(folder);
                break;
            default:
                return 2;
        }
        return 0;
    }

    /// <summary>
    /// The desktop client's side: each request line from standard input goes to the service over
    /// its own pipe connection, and the reply line comes back unchanged.
    /// </summary>
    private static async Task Bridge()
    {
        // One launcher serves every request of this bridge and is disposed when the pump ends.
        using var launcher = new UserProxyLauncher();
        await BridgePump.Run(Console.OpenStandardInput(), Console.OpenStandardOutput(), async (request, cancel) =>
        {
            // The Identification level lets the service learn who the caller is without being able
            // to act as the caller.
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(cancel);
            // The server process is checked before the request is written, so a request goes only
            // to a pipe owner that passes ServiceIdentity.Verify.
            Ipc.VerifyServer(pipe);
            await Ipc.Write(pipe, request.ToJsonString(), cancel);
            // Replies may be up to 1 MiB, while the service accepts only 64 KiB per request; a
            // pipe that closes before a full line becomes local_service_unavailable.
            var reply = JsonNode.Parse(await Ipc.ReadLine(pipe, 1048576, cancel)
                ?? throw new ClientFailure("local_service_unavailable"))!.AsObject();
            // The service waits for a proxy helper in the client's session, and only the bridge,
            // running as that user, can start one.
            if (reply["result"] is JsonObject result && (result["proxy_recovery_required"]?.GetValue<bool>() == true
                || result["connection_mode"]?.GetValue<string>() == ConnectionMode.Proxy && result["state"]?.GetValue<string>() == "connecting"))
                launcher.Start();
            return reply;
        });
    }
}

/// <summary>
/// The Windows service: it owns the Controller and answers one request per control pipe
/// connection, several connections at once.
/// </summary>
public sealed class AgentService : ServiceBase
{
    private readonly CancellationTokenSource stopping = new();
    private Controller? controller;

    public AgentService() => ServiceName = "GalneZoVPN";

    protected override void OnStart(string[] args)
    {
        Installation.VerifyRoot(true);
        controller = new Controller(new ProtectedStore(), new ControlApi(), new NativeCore());
        // Serve is not awaited, so OnStart returns at once while the accept loop keeps running
        // until stopping is cancelled.
        _ = Serve(controller, stopping.Token);
    }

    protected override void OnStop()
    {
        // Cancelling first ends the accept loop and the pending reads of open connections, and
        // only then is the controller stopped synchronously.
        stopping.Cancel();
        // The engine stops and a proxy lease is put back before the service reports stopped.
        controller?.Stop().GetAwaiter().GetResult();
    }

    private static async Task Serve(Controller controller, CancellationToken cancel)
    {
        while (true)
        {
            // Each connection gets a new server instance, and MaxAllowedServerInstances lets
            // several clients be served at once; access to each instance is set by
            // UserProxySession.Security().
            var pipe = NamedPipeServerStreamAcl.Create(Program.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, UserProxySession.Security());
            // If the wait fails, including on cancellation, the unconnected instance is disposed
            // and the exception ends Serve.
            try { await pipe.WaitForConnectionAsync(cancel); }
            catch { await pipe.DisposeAsync(); throw; }
            // Answer is not awaited, so the loop creates the next instance straight away.
            _ = Answer(controller, pipe, cancel);
        }
    }

    private static async Task Answer(Controller controller, NamedPipeServerStream pipe, CancellationToken cancel)
    {
        await using (pipe)
        {
            // The id stays 0 when a failure comes before the id is read, so such error replies
            // carry id 0.
            var id = 0;
            JsonObject reply;
            try
            {
                // The client process is verified before any request byte is read, and its session
                // is passed on to Dispatch.
                var peer = Ipc.Verify(pipe);
                var request = JsonNode.Parse(await Ipc.ReadLine(pipe, 65536, cancel)
                    ?? throw new ClientFailure("invalid_request"))!.AsObject();
                // A missing id makes GetValue run on null and throw, which turns into an error
                // reply with id 0.
                id = request["id"]!.GetValue<int>();
                var result = await controller.Dispatch(request["command"]!.GetValue<string>(),
                    request["value"]?.AsObject() ?? new JsonObject(), cancel, peer.Session);
                reply = new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result };
            }
            catch (Exception failure)
            {
                // Every exception, not only ClientFailure, becomes an error reply through
                // Contracts.Error.
                reply = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = Contracts.Error(failure) };
            }
            // A failed write, such as to a client that has already gone, is ignored; await using
            // still disposes the pipe.
            try { await Ipc.Write(pipe, reply.ToJsonString(), cancel); }
            catch (Exception) { }
        }
    }
}
