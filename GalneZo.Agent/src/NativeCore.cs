using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Agent;

/// <summary>
/// The engine runs inside the agent's process, loaded from galnezo_core.dll beside the agent, so
/// its listeners belong to this process.
/// </summary>
public sealed class NativeCore
{
    [DllImport("galnezo_core.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CoreStart([MarshalAs(UnmanagedType.LPUTF8Str)] string configuration);

    [DllImport("galnezo_core.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CoreStop();

    public bool Started { get; private set; }

    public void Start(JsonObject configuration)
    {
        if (CoreStart(configuration.ToJsonString()) != 0) throw new ClientFailure("core_start_failed");
        Started = true;
    }

    /// <summary>
    /// Started stays true when the engine would not stop, so Controller.Stop reports it.
    /// </summary>
    public void Stop()
    {
        if (Started && CoreStop() == 0) Started = false;
    }
}
