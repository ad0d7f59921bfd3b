/*
 * Tests ProxyLease and ProxySettings against an in-memory IUserProxySettings. Apply writes new
 * settings only when the current ones still equal the expected ones, and it confirms the write;
 * Restore puts the old settings back only while the applied ones are still in place. ProxySettings
 * checks both the JSON form and the local form.
 */
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Tests;

public class ProxyLeaseTests
{
    /// <summary>
    /// Value holds the current settings, and Stored decides what a write leaves behind, which by
    /// default is what was written.
    /// </summary>
    private sealed class Settings(ProxySettings value) : IUserProxySettings
    {
        public ProxySettings Value = value;
        public Func<ProxySettings, ProxySettings> Stored = written => written;
        public ProxySettings Read() => Value;
        public void Write(ProxySettings written) => Value = Stored(written);
    }

    /// <summary>
    /// Before carries an auto-config URL, so Restore has to bring back more than a server.
    /// </summary>
    private static readonly ProxySettings Before = new(9, "", "<local>", "http://wpad.example/proxy.pac"),
        Applied = ProxySettings.Local(20001);

    [Fact]
    public void RestorePutsBackWhatApplyReplaced()
    {
        var settings = new Settings(Before);
        ProxyLease.Apply(settings, Before, Applied);
        Assert.Equal(Applied, settings.Value);
        Assert.True(ProxyLease.Restore(settings, Before, Applied));
        Assert.Equal(Before, settings.Value);
    }

    [Fact]
    public void ReadRefusesMalformedSettings()
    {
        // Refused in turn: an extra key, a missing auto_url, a flags value of 16, and a line break
        // inside server.
        foreach (var json in new[] {
            """{"flags":1,"server":"","bypass":"","auto_url":"","extra":""}""",
            """{"flags":1,"server":"","bypass":""}""",
            """{"flags":16,"server":"","bypass":"","auto_url":""}""",
            """{"flags":1,"server":"a\nb","bypass":"","auto_url":""}""" })
            Assert.Equal("proxy_settings_unavailable", Assert.Throws<ClientFailure>(() => ProxySettings.Read(JsonNode.Parse(json))).Code);
        // Settings written by Json read back as equal.
        Assert.Equal(Before, ProxySettings.Read(Before.Json()));
    }

    [Fact]
    public void OnlyUnprivilegedLocalSettingsCount()
    {
        // Port 1023 is refused, so Local accepts only ports from 1024 up.
        Assert.Equal("invalid_request", Assert.Throws<ClientFailure>(() => ProxySettings.Local(1023)).Code);
        // Refused in turn: Applied with other flags, Applied pointing at port 80, and settings
        // that are not local at all.
        foreach (var foreign in new[] { Applied with { Flags = 1 }, Applied with { Server = "http=127.0.0.1:80;https=127.0.0.1:80" }, Before })
            Assert.Equal("proxy_restore_failed", Assert.Throws<ClientFailure>(() => ProxySettings.RequireLocal(foreign)).Code);
        ProxySettings.RequireLocal(Applied);
    }

    [Fact]
    public void ApplyRefusesChangedSettingsAndUnconfirmedWrites()
    {
        var changed = new Settings(Before with { Bypass = "" });
        // The current settings differ from Before, so Apply throws and writes nothing.
        Assert.Equal("proxy_settings_changed", Assert.Throws<ClientFailure>(() => ProxyLease.Apply(changed, Before, Applied)).Code);
        Assert.Equal(Before with { Bypass = "" }, changed.Value);
        // The write does not stick, so Apply finds the settings still at Before and reports
        // proxy_settings_unavailable.
        var ignored = new Settings(Before) { Stored = _ => Before };
        Assert.Equal("proxy_settings_unavailable", Assert.Throws<ClientFailure>(() => ProxyLease.Apply(ignored, Before, Applied)).Code);
    }

    [Fact]
    public void RestoreLeavesUnchangedAndForeignSettingsAlone()
    {
        // Restore returns false when the settings are already back at Before, and when they were
        // changed away from Applied, whose value it leaves untouched.
        Assert.False(ProxyLease.Restore(new Settings(Before), Before, Applied));
        var foreign = new Settings(Applied with { Server = "http=10.0.0.1:3128" });
        Assert.False(ProxyLease.Restore(foreign, Before, Applied));
        Assert.Equal(Applied with { Server = "http=10.0.0.1:3128" }, foreign.Value);
    }
}
