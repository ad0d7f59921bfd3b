/*
 * Models the user's proxy settings and applies a local proxy as a lease. Apply writes the local
 * settings only if the current settings still equal the recorded originals, then confirms the
 * write by reading it back. Restore writes the originals back only when each field still holds
 * either its original or its applied value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace GalneZo.Core;

public sealed record ProxySettings(uint Flags, string Server, string Bypass, string AutoUrl) {
  public static ProxySettings Local(int port) => port is < 1024 or > 65535
    ? throw new ClientFailure("invalid_request")
    : new(3, $"http=127.0.0.1:{port};https=127.0.0.1:{port}", "", "");
  public JsonObject Json() => new() { ["flags"] = Flags, ["server"] = Server, ["bypass"] = Bypass, ["auto_url"] = AutoUrl };
  public static void RequireLocal(ProxySettings value) {
    // The digits after the last colon give the port, e.g. 8080, with signs and spaces refused. The
    // whole record must then equal Local(8080), so other flags or a non-empty bypass fail.
    if (!int.TryParse(value.Server[(value.Server.LastIndexOf(':') + 1)..], System.Globalization.NumberStyles.None,
          System.Globalization.CultureInfo.InvariantCulture, out int port) || port is < 1024 or > 65535
       || value != Local(port)) throw new ClientFailure("proxy_restore_failed");
  }
  public static ProxySettings Read(JsonNode? node) {
    // Exactly these four properties are required, so extra, missing or misnamed keys are rejected.
    if (node is not JsonObject value || value.Count != 4 || new[] { "flags", "server", "bypass", "auto_url" }.Any(key => value[key] is null)) throw new ClientFailure("proxy_settings_unavailable");
    ProxySettings settings = new(value["flags"]!.GetValue<uint>(), value["server"]!.GetValue<string>(),
      value["bypass"]!.GetValue<string>(), value["auto_url"]!.GetValue<string>());
    // Flags above 15, any string over 8192 characters, or any control character are refused.
    if (settings.Flags > 15 || new[] { settings.Server, settings.Bypass, settings.AutoUrl }.Any(s => s.Length > 8192 || s.Any(char.IsControl)))
      throw new ClientFailure("proxy_settings_unavailable");
    return settings;
  }
}

public static class ProxyLease {
  public static void Apply(IUserProxySettings settings, ProxySettings before, ProxySettings applied) {
    if (settings.Read() != before) throw new ClientFailure("proxy_settings_changed");
    settings.Write(applied);
    if (settings.Read() != applied) throw new ClientFailure("proxy_settings_unavailable");
  }
  public static bool Restore(IUserProxySettings settings, ProxySettings before, ProxySettings applied) {
    ProxySettings current = settings.Read();
    // Returns false when the settings already match the originals and nothing needs writing.
    if (current == before) return false;
    // If any field holds a value that is neither original nor applied, the settings are left as
    // they are and false is returned.
    if (current.Flags != before.Flags && current.Flags != applied.Flags
      || current.Server != before.Server && current.Server != applied.Server
      || current.Bypass != before.Bypass && current.Bypass != applied.Bypass
      || current.AutoUrl != before.AutoUrl && current.AutoUrl != applied.AutoUrl) return false;
    settings.Write(before);
    if (settings.Read() != before) throw new ClientFailure("proxy_restore_failed");
    return true;
  }
}
