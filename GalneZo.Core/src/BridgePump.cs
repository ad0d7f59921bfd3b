/*
 * Reads newline-delimited JSON requests from input and runs dispatch on each one concurrently,
 * with at most three in flight. Each response goes back as one JSON line carrying the request's
 * id. A shared semaphore serializes writes so lines never interleave, though they can arrive out
 * of order. Any failure becomes an ok-false response. At end of input it waits for the outstanding
 * handlers.
 */
using System.Buffers;
using System.Text;
using System.Text.Json.Nodes;

namespace GalneZo.Core;

public static class BridgePump {
  public static async Task Run(Stream input, Stream output, 
    Func<JsonObject, CancellationToken, Task<JsonObject>> dispatch) {
    using SemaphoreSlim write = new(1, 1), slots = new(3, 3);
    List<Task> running = [];
    using StreamReader reader = new(input, Encoding.UTF8, false, 1024, true);
    async Task HandleLine(string line) {
      // id stays 0 when parsing fails before the id is read, so such errors are answered with id
      // 0.
      int id = 0; JsonObject response;
      try {
        JsonObject request = JsonNode.Parse(line, default(JsonNodeOptions), new() { MaxDepth = 8 })!.AsObject();
        id = request["id"]!.GetValue<int>();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(42));
        response = await dispatch(request, timeout.Token);
      } catch (Exception error) {
        response = new() { ["id"] = id, ["ok"] = false, 
          ["error"] = error is ClientFailure failure ? failure.Code : "local_service_unavailable" };
      }
      try {
        await write.WaitAsync();
        try { await output.WriteAsync(Encoding.UTF8.GetBytes(response.ToJsonString() + "\n")); }
        finally { write.Release(); }
      } finally { slots.Release(); }
    }
    try {
      while (true) {
        // A slot is taken before reading each line; HandleLine releases it after writing, which
        // caps concurrency at three.
        await slots.WaitAsync();
        StringBuilder line = new(); bool eof = false;
        while (true) {
          char[] one = new char[1];
          if (await reader.ReadAsync(one) == 0) { eof = true; break; }
          if (one[0] == '\n') break;
          if (line.Length >= 8192) throw new ClientFailure("invalid_request");
          line.Append(one[0]);
        }
        // No handler will release this slot, so it is returned here; a final line without a
        // newline is discarded.
        if (eof) { slots.Release(); break; }
        running.RemoveAll(task => task.IsCompletedSuccessfully);
        running.Add(HandleLine(line.ToString()));
      }
    } finally {
      await Task.WhenAll(running);
    }
  }
}
