/*
 * Validates update responses from the server against this client's build number. Grant requires a
 * release that Release accepts and finds newer than Build. It also requires a well-formed ticket
 * string, the expected appcast path and an expiry of 1 to 3600 seconds, and returns only the
 * ticket and release. NoticeId checks the form and length of a notice identifier.
 */
using System.Text.Json.Nodes;

namespace GalneZo.Core;

public static partial class Updates {
    public const int Build = 9;
    public const string AppcastPath = "/mobile/v1/windows/update/appcast/";

    /// <summary>
    /// Minor and patch are single digits and major has no leading zero: "10.2.3" passes, while
    /// "01.2.3" and "1.10.0" fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:0|[1-9][0-9]*)\.[0-9]\.[0-9]$")]
    private static partial System.Text.RegularExpressions.Regex VersionPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-f0-9]{64}$")]
    private static partial System.Text.RegularExpressions.Regex HashPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_.:-]{32,1900}$")]
    private static partial System.Text.RegularExpressions.Regex TicketPattern();

    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:account:[0-9]+|service:[0-9]+:[0-9T:+.Z-]+|windows-update:[0-9]+)$")]
    private static partial System.Text.RegularExpressions.Regex NoticePattern();

    public static JsonObject Grant(JsonObject value) {
        // A null from Release, whether absent or not newer, gives update_unavailable, which is
        // kept apart from the invalid_response refusals.
        var release = Release(value["release"]) ?? throw new ClientFailure("update_unavailable");
        var ticket = value["ticket"]?.GetValue<string>() ?? "";
        // expires_in is only range-checked here and is not included in the returned object.
        if (!TicketPattern().IsMatch(ticket) ||
            value["appcast_path"]?.GetValue<string>() != AppcastPath ||
            value["expires_in"]?.GetValue<int>() is not int seconds ||
            seconds is < 1 or > 3600) {
            throw new ClientFailure("invalid_response");
        }

        return new JsonObject { ["ticket"] = ticket, ["release"] = release };
    }

    /// <summary>
    /// No release node means none is offered; a release that is not newer than this build also
    /// returns null, and a malformed one is refused.
    /// </summary>
    public static JsonObject? Release(JsonNode? value) {
        if (value is null) {
            return null;
        }

        if (value is not JsonObject release ||
            release["version"] is not JsonValue version || !version.TryGetValue(out string? name) ||
            !VersionPattern().IsMatch(name) ||
            release["build"] is not JsonValue build || !build.TryGetValue(out int number) ||
            release["sha256"] is not JsonValue hash || !hash.TryGetValue(out string? sha256) ||
            !HashPattern().IsMatch(sha256)) {
            throw new ClientFailure("invalid_response");
        }

        // Only builds strictly above Build are offered: build 9 returns null and build 10 returns
        // the release.
        return number > Build ? new JsonObject { ["version"] = name, ["build"] = number, ["sha256"] = sha256 } : null;
    }

    /// <summary>
    /// The length cap is needed because the pattern's digit and timestamp runs have no upper bound.
    /// </summary>
    public static bool NoticeId(string value) =>
        value.Length <= 160 && NoticePattern().IsMatch(value);
}
