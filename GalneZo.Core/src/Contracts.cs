/*
 * Holds the client's shared validation rules and its HTTP client for the control service.
 * Contracts checks activation codes, bearer tokens, grants and the authorization callback against
 * fixed formats, and makes random secrets and their SHA-256 challenges. ControlApi sends GET or
 * POST JSON requests under a fixed path prefix. It maps error statuses to ClientFailure codes and
 * returns a size-bounded, parsed JSON object. Failures surface as ClientFailure codes, and Error
 * turns any exception into such a code.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalneZo.Core;

/// <summary>
/// Code is the short identifier reported back to callers; BridgePump, for example, copies it into a
/// response's error field.
/// </summary>
public sealed class ClientFailure(string code) : Exception(code) { public string Code { get; } = code; }

public static partial class Contracts {
  public const string Origin = "https://galnezo.example", Version = "0.1.8", Callback = "com.galnezo.windows:/authorize";
  [GeneratedRegex("^cmact1\\.[a-f0-9]{32}\\.[a-f0-9]{64}$")] public static partial Regex ActivationPattern();
  [GeneratedRegex("^cm1\\.[a-z0-9]{32}\\.[A-Za-z0-9_-]{43}$")] public static partial Regex TokenPattern();
  [GeneratedRegex("^cmg\\.[a-z0-9]{32}\\.[A-Za-z0-9_-]{43}$")] public static partial Regex GrantPattern();
  /// <summary>
  /// 32 random bytes encode to 44 base64 characters with one padding character, so the result is 43
  /// characters, the state length ParseCallback requires.
  /// </summary>
  public static string RandomSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));
  public static string Base64Url(byte[] value) =>
    Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
  /// <summary>
  /// Comparison time does not depend on where the bytes first differ, and strings of different
  /// UTF-8 lengths compare unequal.
  /// </summary>
  public static bool Equal(string left, string right) =>
    CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));
  /// <summary>
  /// The length limit applies to the raw input, while the pattern and the result use the trimmed
  /// value, so surrounding whitespace is accepted and removed.
  /// </summary>
  public static string Activation(string value) => value.Length > 512 || !ActivationPattern().IsMatch(value.Trim())
    ? throw new ClientFailure("invalid_activation") : value.Trim();
  /// <summary>
  /// Only the callback prefix followed by exactly two distinct parameters, code and state, is
  /// accepted. Names and values are percent-decoded before checking, and a fragment, a duplicate
  /// name or an extra parameter rejects the whole value.
  /// </summary>
  public static (string Code, string State) ParseCallback(string value) {
    if (value.Length > 2048 || !value.StartsWith($"{Callback}?", StringComparison.Ordinal) || value.Contains('#'))
      throw new ClientFailure("invalid_callback");
    Dictionary<string, string> pairs = [];
    // An empty query yields one empty part with no '=', which fails the check below.
    foreach (string part in value[(Callback.Length + 1)..].Split('&')) {
      string[] item = part.Split('=', 2);
      // Splitting at the first '=' only keeps later '=' in the value, e.g. "state=a=b" gives
      // "a=b".
      if (item.Length != 2 || !pairs.TryAdd(Uri.UnescapeDataString(item[0]), Uri.UnescapeDataString(item[1])))
        throw new ClientFailure("invalid_callback");
    }
    if (pairs.Count != 2 || !pairs.TryGetValue("code", out string? code) || !GrantPattern().IsMatch(code)
      || !pairs.TryGetValue("state", out string? state) || state.Length != 43) throw new ClientFailure("invalid_callback");
    return (code, state);
  }
  /// <summary>
  /// Access is granted only when access.allowed is true and expires_at is absent or parses to an
  /// instant after now; an unparseable expiry counts as denied.
  /// </summary>
  public static bool Allowed(JsonObject account, DateTimeOffset now) {
    if (account["access"]?["allowed"]?.GetValue<bool>() != true) return false;
    string? expires = account["access"]?["expires_at"]?.GetValue<string>();
    return expires is null || DateTimeOffset.TryParse(expires, out DateTimeOffset instant) && instant > now;
  }
  /// <summary>
  /// Any exception other than ClientFailure is reported as service_unavailable.
  /// </summary>
  public static string Error(Exception failure) => failure is ClientFailure typed ? typed.Code : "service_unavailable";
}

public sealed class ControlApi : IControlApi, IDisposable {
  private readonly HttpClient client;
  public ControlApi(HttpMessageHandler? handler = null) {
    // Redirects, cookies and the system proxy are disabled, connecting is bounded at 8 seconds and
    // each request at 12, and pooled connections are renewed after two minutes.
    client = new(handler ?? new SocketsHttpHandler {
      AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
      ConnectTimeout = TimeSpan.FromSeconds(8), PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    }) { Timeout = TimeSpan.FromSeconds(12) };
  }
  public async Task<JsonObject> Request(string path, string? token = null, JsonObject? payload = null, CancellationToken cancellation = default) {
    using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
    // The 12-second deadline is linked to the caller's token, so either one cancels sending and
    // body reads.
    deadline.CancelAfter(TimeSpan.FromSeconds(12));
    cancellation = deadline.Token;
    // Paths must stay under the /mobile/v1/ prefix and contain no "..", backslash or '#', so every
    // request targets the fixed origin's API.
    if (!path.StartsWith("/mobile/v1/", StringComparison.Ordinal) || path.Contains("..") || path.Contains('\\') || path.Contains('#'))
      throw new ClientFailure("invalid_request");
    using HttpRequestMessage request = new(payload is null ? HttpMethod.Get : HttpMethod.Post, Contracts.Origin + path);
    request.Headers.UserAgent.ParseAdd("GalneZo-Windows/" + Contracts.Version);
    request.Headers.Accept.Add(new("application/json"));
    if (token is not null) {
      // A token of the wrong shape is refused before anything is sent.
      if (!Contracts.TokenPattern().IsMatch(token)) throw new ClientFailure("authentication_required");
      request.Headers.Authorization = new("Bearer", token);
    }
    if (payload is not null) request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
    using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
    // For 400 and 403 the error field of a small JSON body can select a specific code, with
    // invalid_grant reported as login_expired. Malformed JSON is ignored, so a 403 otherwise
    // becomes authentication_required and a 400 becomes service_unavailable.
    if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Forbidden) try {
      using Stream errors = await response.Content.ReadAsStreamAsync(cancellation);
      // One byte beyond the 4096-byte limit is read: filling all 4097 means the body is oversized,
      // and parsing is skipped.
      byte[] bytes = new byte[4097]; int length = 0, read = 0;
      while (length < bytes.Length && (read = await errors.ReadAsync(bytes.AsMemory(length), cancellation)) > 0) length += read;
      if (length <= 4096) {
        string? failure = JsonNode.Parse(bytes.AsSpan(0, length))?["error"]?.GetValue<string>();
        if (failure is "invalid_activation" or "access_unavailable") throw new ClientFailure(failure);
        if (failure is "invalid_grant") throw new ClientFailure("login_expired");
      }
    } catch (JsonException) { }
    if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
      throw new ClientFailure("authentication_required");
    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests) throw new ClientFailure("rate_limited");
    if (!response.IsSuccessStatusCode) throw new ClientFailure("service_unavailable");
    using Stream source = await response.Content.ReadAsStreamAsync(cancellation);
    using MemoryStream output = new();
    byte[] buffer = new byte[4096];
    for (int count; (count = await source.ReadAsync(buffer, cancellation)) > 0;) {
      // The success body is capped at 65536 bytes; one more byte fails here before any parsing.
      if (output.Length + count > 65536) throw new ClientFailure("invalid_response");
      await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
    }
    // A JSON null body gives invalid_response, and nesting deeper than 24 levels fails to parse.
    return JsonNode.Parse(output.ToArray(), default(JsonNodeOptions), new() { MaxDepth = 24 })?.AsObject()
      ?? throw new ClientFailure("invalid_response");
  }
  public void Dispose() => client.Dispose();
}
