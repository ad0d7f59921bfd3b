/*
 * Tests ControlApi through a Handler that records each request and its body and answers with a
 * fixed status and body, so no network is used. Covers request headers, the JSON body of posts,
 * path and token checks made before sending, how failed statuses map to codes, and the response
 * size limit.
 */
using System.Net;
using GalneZo.Core;

namespace GalneZo.Tests;

public class ControlApiTests
{
    internal const string Token = "cm1.0123456789abcdefghijklmnopqrstuv.ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopq";

    /// <summary>
    /// Each instance answers every request with the same status and body given to its constructor.
    /// </summary>
    private sealed class Handler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // The body is read while the request is being sent and recorded as null when there is
            // no content.
            Sent.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancel)));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    [Fact]
    public async Task GetWithTokenSendsHeadersAndReturnsBody()
    {
        var handler = new Handler(HttpStatusCode.OK, """{"email":"a@b.example"}""");
        using var api = new ControlApi(handler);
        var result = await api.Request("/mobile/v1/account/", Token);
        Assert.Equal("a@b.example", result["email"]!.GetValue<string>());
        var request = handler.Sent.Single().Request;
        Assert.Equal(HttpMethod.Get, request.Method);
        // The path is appended unchanged to Contracts.Origin.
        Assert.Equal(Contracts.Origin + "/mobile/v1/account/", request.RequestUri!.ToString());
        Assert.Equal("Bearer " + Token, request.Headers.Authorization!.ToString());
        Assert.Equal("application/json", request.Headers.Accept.Single().MediaType);
        Assert.Equal("GalneZo-Windows/0.1.8", request.Headers.UserAgent.ToString());
    }

    [Fact]
    public async Task PostSendsPayloadAsJson()
    {
        var handler = new Handler(HttpStatusCode.OK, "{}");
        using var api = new ControlApi(handler);
        await api.Request("/mobile/v1/activation/", null, new() { ["activation_code"] = "x" });
        var (request, body) = handler.Sent.Single();
        Assert.Equal(HttpMethod.Post, request.Method);
        // A null token sends no Authorization header, and a payload turns the request into a POST.
        Assert.Null(request.Headers.Authorization);
        Assert.Equal("""{"activation_code":"x"}""", body);
        Assert.Equal("application/json", request.Content!.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task RefusesPathsAndMalformedTokenBeforeSending()
    {
        var handler = new Handler(HttpStatusCode.OK, "{}");
        using var api = new ControlApi(handler);
        // Refused in turn: a path outside /mobile/v1/, a parent segment, a backslash and a
        // fragment.
        foreach (var path in new[] { "/mobile/v2/account/", "/mobile/v1/../admin/", "/mobile/v1/a\\b", "/mobile/v1/a#b" })
            Assert.Equal("invalid_request", (await Assert.ThrowsAsync<ClientFailure>(() => api.Request(path))).Code);
        // A token of the wrong shape is refused as authentication_required before anything is
        // sent.
        var token = await Assert.ThrowsAsync<ClientFailure>(() => api.Request("/mobile/v1/account/", "cm1.short"));
        Assert.Equal("authentication_required", token.Code);
        // None of the refused calls reached the handler.
        Assert.Empty(handler.Sent);
    }

    /// <summary>
    /// A 403 with access_unavailable keeps that code, a 400 with invalid_grant becomes
    /// login_expired, an unparseable body gives service_unavailable, a 401 or a 403 with any other
    /// error gives authentication_required, 429 gives rate_limited and 502 gives
    /// service_unavailable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"access_unavailable"}""", "access_unavailable")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""", "login_expired")]
    [InlineData(HttpStatusCode.BadRequest, "not json", "service_unavailable")]
    [InlineData(HttpStatusCode.Unauthorized, "{}", "authentication_required")]
    [InlineData(HttpStatusCode.Forbidden, """{"error":"other"}""", "authentication_required")]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", "rate_limited")]
    [InlineData(HttpStatusCode.BadGateway, "{}", "service_unavailable")]
    public async Task MapsFailedStatusToCode(HttpStatusCode status, string body, string code)
    {
        using var api = new ControlApi(new Handler(status, body));
        Assert.Equal(code, (await Assert.ThrowsAsync<ClientFailure>(() => api.Request("/mobile/v1/account/"))).Code);
    }

    [Fact]
    public async Task RefusesBodyOver64KiB()
    {
        // 65536 characters plus the JSON around them exceed 64 KiB even though the status is OK.
        using var api = new ControlApi(new Handler(HttpStatusCode.OK, $$"""{"a":"{{new string('x', 65536)}}"}"""));
        Assert.Equal("invalid_response", (await Assert.ThrowsAsync<ClientFailure>(() => api.Request("/mobile/v1/account/"))).Code);
    }
}
