/*
 * Checks how Updates validates update grants, releases and notice ids given as JSON. By default
 * the helpers make a valid grant whose release build is one past Updates.Build; each refusal case
 * changes a single field.
 */
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Tests;

public class UpdatesTests
{
    /// <summary>
    /// The hash is 64 lowercase hex characters and the ticket 32 characters; the uppercase copy of
    /// the hash is refused.
    /// </summary>
    private static readonly string Hash = new('a', 64), Ticket = new('t', 32);

    private static JsonObject Release(string version = "1.2.3", JsonNode? build = null, string? hash = null) =>
        new() { ["version"] = version, ["build"] = build ?? Updates.Build + 1, ["sha256"] = hash ?? Hash };

    private static JsonObject Grant(JsonObject? release = null, string path = Updates.AppcastPath, int expires = 600, string? ticket = null) =>
        new() { ["release"] = release ?? Release(), ["ticket"] = ticket ?? Ticket, ["appcast_path"] = path, ["expires_in"] = expires };

    private static string Refusal(Func<object?> call) => Assert.Throws<ClientFailure>(call).Code;

    [Fact]
    public void GrantCarriesTicketAndNewerRelease()
    {
        var grant = Updates.Grant(Grant());
        Assert.Equal(Ticket, grant["ticket"]!.GetValue<string>());
        Assert.True(JsonNode.DeepEquals(Release(), grant["release"]));
        // A null release gives null instead of throwing.
        Assert.Null(Updates.Release(null));
        Assert.True(Updates.NoticeId("account:12"));
        Assert.True(Updates.NoticeId("windows-update:3"));
        // The account, windows-update and service prefixes are accepted, and the service id may
        // carry a timestamp after a second colon.
        Assert.True(Updates.NoticeId("service:4:2026-12-13T10:00:00Z"));
    }

    [Fact]
    public void GrantRefusesPathExpiryTicketAndOldRelease()
    {
        // An appcast path other than Updates.AppcastPath, an expires_in of 0 or 3601, or a short
        // ticket each give invalid_response; the default of 600 is accepted.
        foreach (var grant in new[] { Grant(path: "/mobile/v1/windows/update/other/"), Grant(expires: 0), Grant(expires: 3601), Grant(ticket: "short") })
            Assert.Equal("invalid_response", Refusal(() => Updates.Grant(grant)));
        // Inside a grant, a release that is not newer gives update_unavailable, while Release on
        // its own returns null for the same build.
        Assert.Equal("update_unavailable", Refusal(() => Updates.Grant(Grant(Release(build: Updates.Build)))));
    }

    [Fact]
    public void ReleaseRefusesMalformedReleases()
    {
        Assert.Null(Updates.Release(Release(build: Updates.Build)));
        // Refused releases here: a version with a leading zero, "1.10.0", a build given as a
        // string or a fraction, an uppercase hash, and a bare value instead of an object.
        foreach (var release in new JsonNode[] { Release("01.2.3"), Release("1.10.0"), Release(build: "10"), Release(build: 10.5),
                     Release(hash: Hash.ToUpperInvariant()), JsonValue.Create("1.2.3") })
            Assert.Equal("invalid_response", Refusal(() => Updates.Release(release)));
    }

    [Fact]
    public void NoticeIdRefusesOtherShapesAndLongIds()
    {
        Assert.False(Updates.NoticeId("inbox:1"));
        // An unknown prefix is refused, and so is an id with 153 digits after "account:".
        Assert.False(Updates.NoticeId("account:" + new string('1', 153)));
    }
}
