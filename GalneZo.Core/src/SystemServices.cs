/*
 * Declares two abstractions: a JSON control request with optional token, payload and cancellation,
 * and user proxy settings storage.
 */
using System.Text.Json.Nodes;

namespace GalneZo.Core;

public interface IControlApi {
    Task<JsonObject> Request(
        string path,
        string? token = null,
        JsonObject? payload = null,
        CancellationToken cancellation = default);
}

public interface IUserProxySettings {
    ProxySettings Read();
    void Write(ProxySettings value);
}
