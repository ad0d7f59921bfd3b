/*
 * Accepts only the tunnel or proxy modes, and treats a stored object without connection_mode as
 * tunnel.
 */
using System.Text.Json.Nodes;

namespace GalneZo.Core;

public static class ConnectionMode {
  public const string Tunnel = "tunnel", Proxy = "proxy";
  public static string Parse(string value) =>
    value is Tunnel or Proxy ? value : throw new ClientFailure("invalid_request");
  public static string Stored(JsonObject value) => value["connection_mode"] is null
    ? Tunnel : Parse(value["connection_mode"]!.GetValue<string>());
}
