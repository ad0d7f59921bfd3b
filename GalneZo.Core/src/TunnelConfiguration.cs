/*
 * Validates a server-supplied connection description and turns it into an Xray configuration with
 * one VLESS-over-TLS outbound. Build first checks the account with Contracts.Allowed. It then
 * checks each outbound field against a narrow accepted shape, throwing ClientFailure on the first
 * mismatch. Host names pass through Host. Values are copied into freshly built JsonObjects instead
 * of reusing input nodes, so input keys not read here never reach the output. In "proxy" mode the
 * TUN inbound and its routing rule are replaced by a loopback HTTP inbound.
 */
using System.Text.Json.Nodes;

namespace GalneZo.Core;

public static partial class TunnelConfiguration {
    /// <summary>
    /// Accepts 1 to 253 characters of letters, digits, dots and hyphens that start and end with a
    /// letter or digit: "a.b" passes, "-a", "a_b" and "a." fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9](?:[A-Za-z0-9.-]{0,251}[A-Za-z0-9])?$")]
    private static partial System.Text.RegularExpressions.Regex HostPattern();

    private static string Host(JsonNode? value) {
        var text = value?.GetValue<string>() ?? "";
        // A missing node becomes "", which fails the pattern because it needs at least one
        // character. The ".." test is needed because the pattern allows consecutive dots inside,
        // so "a..b" matches it.
        if (!HostPattern().IsMatch(text) || text.Contains("..")) {
            throw new ClientFailure("invalid_configuration");
        }

        return text;
    }

    /// <summary>Builds route-all Xray config. Uses port 0 for the native TUN inbound because the system creates the adapter.</summary>
    public static JsonObject Build(
        JsonObject connection,
        int socksPort,
        string socksUser,
        string socksPassword,
        string mode = "tunnel",
        int httpPort = 0) {
        // Checked before any structural validation, so an account not allowed at the current UTC
        // time reports access_unavailable even when the outbound is also malformed.
        if (!Contracts.Allowed(connection["account"]!.AsObject(), DateTimeOffset.UtcNow)) {
            throw new ClientFailure("access_unavailable");
        }

        // The local SOCKS port must be 1024 to 65535, the user name at least 16 characters and the
        // password at least 32.
        if (socksPort is < 1024 or > 65535 || socksPassword.Length < 32 || socksUser.Length < 16) {
            throw new ClientFailure("invalid_configuration");
        }

        var outbound = connection["outbound"]!.AsObject();
        if (outbound["protocol"]?.GetValue<string>() != "vless") {
            throw new ClientFailure("invalid_configuration");
        }

        var vnext = outbound["settings"]?["vnext"]?.AsArray();
        // Requires exactly one server with exactly one user. A missing array yields a null count,
        // which is not 1, so it is rejected here before vnext[0] is read.
        if (vnext?.Count != 1 || vnext[0]?["users"]?.AsArray().Count != 1) {
            throw new ClientFailure("invalid_configuration");
        }

        var server = vnext[0]!;
        var user = server["users"]![0]!;
        // The parsed Guid, not the input text, is written out later, so the emitted id is always
        // in hyphenated "D" form.
        if (!Guid.TryParseExact(user["id"]?.GetValue<string>(), "D", out var id) || id == Guid.Empty) {
            throw new ClientFailure("invalid_configuration");
        }

        var port = server["port"]!.GetValue<int>();
        // The remote port may be any valid port from 1 to 65535, unlike the local ports, and
        // encryption must be exactly "none".
        if (port is < 1 or > 65535 || user["encryption"]?.GetValue<string>() != "none") {
            throw new ClientFailure("invalid_configuration");
        }

        var stream = outbound["streamSettings"]!;
        // allowInsecure must be present and false: if it is missing, the lookup is null, which is
        // not equal to false, so the input is refused.
        if (stream["security"]?.GetValue<string>() != "tls" ||
            stream["tlsSettings"]?["allowInsecure"]?.GetValue<bool>() != false) {
            throw new ClientFailure("invalid_configuration");
        }

        var network = stream["network"]?.GetValue<string>();
        // A missing network is null and fails this pattern.
        if (network is not ("ws" or "tcp")) {
            throw new ClientFailure("invalid_configuration");
        }

        var proxyUser = new JsonObject {
            ["id"] = id.ToString(),
            ["encryption"] = "none"
        };
        // flow is optional. When present, it is accepted only as "xtls-rprx-vision" over tcp, and
        // it is copied only in that case.
        if (user["flow"]?.GetValue<string>() is { } flow) {
            if (network != "tcp" || flow != "xtls-rprx-vision") {
                throw new ClientFailure("invalid_configuration");
            }

            proxyUser["flow"] = flow;
        }

        // The TLS block is rebuilt rather than copied. serverName must pass Host, and the
        // fingerprint is fixed to "chrome" whatever the input says.
        var streamSettings = new JsonObject {
            ["network"] = network,
            ["security"] = "tls",
            ["tlsSettings"] = new JsonObject {
                ["serverName"] = Host(stream["tlsSettings"]?["serverName"]),
                ["allowInsecure"] = false,
                ["fingerprint"] = "chrome"
            }
        };
        if (network == "ws") {
            // The path defaults to "/ws" when absent. The ws host gets no default, so a missing
            // host throws in Host.
            var path = stream["wsSettings"]?["path"]?.GetValue<string>() ?? "/ws";
            if (path.Length > 1024 || !path.StartsWith('/') || path.Any(char.IsControl)) {
                throw new ClientFailure("invalid_configuration");
            }

            streamSettings["wsSettings"] = new JsonObject {
                ["path"] = path,
                ["host"] = Host(stream["wsSettings"]?["host"])
            };
        }

        // The parsed result is discarded, so this call matters only for what Parse does with the
        // mode string.
        ConnectionMode.Parse(mode);
        // The HTTP port is checked only in proxy mode, where it must be 1024 to 65535 and differ
        // from the SOCKS port: socks 20000 with http 20000 is rejected. In tunnel mode the default
        // 0 is accepted.
        if (mode == "proxy" && (httpPort is < 1024 or > 65535 || httpPort == socksPort)) {
            throw new ClientFailure("invalid_configuration");
        }

        // The TUN inbound must stay first in inbounds because proxy mode removes index 0. The
        // single rule sends port-53 traffic from the TUN inbound to the dns outbound.
        var config = new JsonObject {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["dns"] = new JsonObject { ["servers"] = new JsonArray("https://1.1.1.1/dns-query") },
            ["inbounds"] = new JsonArray(
                new JsonObject {
                    ["tag"] = "tun",
                    ["protocol"] = "tun",
                    ["port"] = 0,
                    ["settings"] = new JsonObject {
                        ["name"] = "GalneZo",
                        ["desc"] = "GalneZo",
                        ["mtu"] = 1400,
                        ["gateway"] = new JsonArray("172.23.10.1/30", "fdfe:dcba:9877::1/126"),
                        ["dns"] = new JsonArray("1.1.1.1", "2606:4700:4700::1111"),
                        ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0"),
                        ["autoOutboundsInterface"] = "auto",
                        ["autoSystemWfpBlockLeak"] = new JsonArray("dns", "misconfigtun")
                    }
                },
                new JsonObject {
                    ["tag"] = "probe",
                    ["protocol"] = "socks",
                    ["listen"] = "127.0.0.1",
                    ["port"] = socksPort,
                    ["settings"] = new JsonObject {
                        ["auth"] = "password",
                        ["accounts"] = new JsonArray(new JsonObject {
                            ["user"] = socksUser,
                            ["pass"] = socksPassword
                        }),
                        ["udp"] = false
                    }
                }),
            ["outbounds"] = new JsonArray(
                new JsonObject {
                    ["tag"] = "galnezo",
                    ["protocol"] = "vless",
                    ["settings"] = new JsonObject {
                        ["vnext"] = new JsonArray(new JsonObject {
                            ["address"] = Host(server["address"]),
                            ["port"] = port,
                            ["users"] = new JsonArray(proxyUser)
                        })
                    },
                    ["streamSettings"] = streamSettings
                },
                new JsonObject { ["tag"] = "dns", ["protocol"] = "dns" }),
            ["routing"] = new JsonObject {
                ["domainStrategy"] = "AsIs",
                ["rules"] = new JsonArray(new JsonObject {
                    ["type"] = "field",
                    ["inboundTag"] = new JsonArray("tun"),
                    ["port"] = "53",
                    ["outboundTag"] = "dns"
                })
            }
        };

        if (mode == "proxy") {
            // User mode uses a loopback HTTP system proxy instead of elevating a TUN adapter.
            config["inbounds"]!.AsArray().RemoveAt(0);
            config["inbounds"]!.AsArray().Add(new JsonObject {
                ["tag"] = "system-proxy",
                ["protocol"] = "http",
                ["listen"] = "127.0.0.1",
                ["port"] = httpPort,
                ["settings"] = new JsonObject()
            });
            // This replaces the whole routing object, dropping the rule whose "tun" inbound no
            // longer exists. With no rules, Xray sends traffic to the first outbound, "galnezo".
            config["routing"] = new JsonObject { ["domainStrategy"] = "AsIs" };
        }

        return config;
    }
}
