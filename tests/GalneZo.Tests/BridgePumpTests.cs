/*
 * Drives BridgePump.Run with in-memory input and output streams and checks four things: each
 * request line gets a reply carrying its id, failures keep or replace their code, at most three
 * dispatches run at once, and an overlong line ends the pump.
 */
using System.Text;
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Tests;

public class BridgePumpTests
{
    private static async Task<JsonObject[]> Pump(string input, Func<JsonObject, CancellationToken, Task<JsonObject>> dispatch)
    {
        using var output = new MemoryStream();
        await BridgePump.Run(new MemoryStream(Encoding.UTF8.GetBytes(input)), output, dispatch);
        // Replies are sorted by id because concurrent dispatches can finish, and so write their
        // lines, out of order.
        return Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonNode.Parse(line)!.AsObject()).OrderBy(r => r["id"]!.GetValue<int>()).ToArray();
    }

    private static Task<JsonObject> Echo(JsonObject request, CancellationToken cancel) =>
        Task.FromResult(new JsonObject { ["id"] = request["id"]!.GetValue<int>(), ["ok"] = true });

    [Fact]
    public async Task AnswersEachRequestLineWithItsId()
    {
        var responses = await Pump("{\"id\":1}\n{\"id\":2}\n", Echo);
        Assert.Equal([1, 2], responses.Select(r => r["id"]!.GetValue<int>()));
        Assert.All(responses, r => Assert.True(r["ok"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task FailuresAreAnsweredWithTheirCode()
    {
        // The unparseable line gets id 0 and local_service_unavailable, a plain exception also
        // maps to local_service_unavailable, and a ClientFailure keeps its own code.
        var responses = await Pump("not json\n{\"id\":2,\"command\":\"client\"}\n{\"id\":3}\n", (request, _) =>
            throw (request["command"] is null ? new InvalidOperationException() : (Exception)new ClientFailure("rate_limited")));
        Assert.Equal(["0:local_service_unavailable", "2:rate_limited", "3:local_service_unavailable"],
            responses.Select(r => $"{r["id"]}:{r["error"]}"));
        Assert.All(responses, r => Assert.False(r["ok"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task DispatchesAtMostThreeAtOnce()
    {
        int running = 0, most = 0;
        // Six requests each take 50 ms, so a cap of three makes the peak exactly 3: lower would
        // mean no overlap, higher would mean the cap failed.
        var input = string.Concat(Enumerable.Range(1, 6).Select(id => $"{{\"id\":{id}}}\n"));
        await Pump(input, async (request, cancel) =>
        {
            var now = Interlocked.Increment(ref running);
            lock (this) most = Math.Max(most, now);
            await Task.Delay(50);
            Interlocked.Decrement(ref running);
            return await Echo(request, cancel);
        });
        Assert.Equal(3, most);
    }

    [Fact]
    public async Task OverlongLineEndsThePump()
    {
        var dispatched = false;
        // 8193 characters exceed the line limit, so the pump throws invalid_request, and the valid
        // line after it is never dispatched.
        var failure = await Assert.ThrowsAsync<ClientFailure>(() => Pump(new string('x', 8193) + "\n{\"id\":1}\n",
            (request, cancel) => { dispatched = true; return Echo(request, cancel); }));
        Assert.Equal("invalid_request", failure.Code);
        Assert.False(dispatched);
    }
}
