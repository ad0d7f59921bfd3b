/*
 * Checks the input rules in Contracts: the challenge derived from a verifier, strict parsing of
 * the login callback, trimming and the length limit of activation codes, and the access check on
 * an account.
 */
using System.Text.Json.Nodes;
using GalneZo.Core;

namespace GalneZo.Tests;

public class ContractsTests
{
    private const string Code = "cmg.0123456789abcdefghijklmnopqrstuv.ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopq";
    private const string State = "abcdefghijklmnopqrstuvwxyz0123456789-_ABCDE";
    private const string Activation = "cmact1.0123456789abcdef0123456789abcdef.0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Wraps the given JSON text as the access member of an account object.
    /// </summary>
    private static JsonObject Account(string access) => JsonNode.Parse($$"""{"access":{{access}}}""")!.AsObject();

    [Fact]
    public void LoginAndAccountRulesAcceptGoodValues()
    {
        // A fixed verifier must always give this fixed challenge.
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", Contracts.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        Assert.Equal((Code, State), Contracts.ParseCallback($"{Contracts.Callback}?code={Code}&state={State}"));
        // Whitespace around the code is removed before it is returned.
        Assert.Equal(Activation, Contracts.Activation($"  {Activation}\n"));
        Assert.True(Contracts.Allowed(Account("""{"allowed":true,"expires_at":"2099-01-01T00:00:00Z"}"""), DateTimeOffset.UtcNow));
    }

    [Fact]
    public void ParseCallbackRefusesMalformedCallbacks()
    {
        // In turn these use another path, add a fragment, repeat code, add an extra parameter, use
        // a malformed code, and use a state one character short.
        foreach (var callback in new[] {
            $"com.galnezo.windows:/other?code={Code}&state={State}",
            $"{Contracts.Callback}?code={Code}&state={State}#x",
            $"{Contracts.Callback}?code={Code}&code={Code}&state={State}",
            $"{Contracts.Callback}?code={Code}&state={State}&lang=en",
            $"{Contracts.Callback}?code=cmg.bad&state={State}",
            $"{Contracts.Callback}?code={Code}&state={State[1..]}" })
            Assert.Equal("invalid_callback", Assert.Throws<ClientFailure>(() => Contracts.ParseCallback(callback)).Code);
    }

    [Fact]
    public void ActivationLimitAppliesBeforeTrimming() =>
        Assert.Equal("invalid_activation", Assert.Throws<ClientFailure>(() => Contracts.Activation(Activation.PadRight(513))).Code);

    [Fact]
    public void AllowedNeedsTheFlagAndAFutureExpiry()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.False(Contracts.Allowed(Account("""{"expires_at":"2099-01-01T00:00:00Z"}"""), now));
        Assert.False(Contracts.Allowed(Account("""{"allowed":true,"expires_at":"2000-01-01T00:00:00Z"}"""), now));
        Assert.False(Contracts.Allowed(Account("""{"allowed":true,"expires_at":"soon"}"""), now));
        // A missing expiry is accepted once the flag is true, while an unparseable expiry is
        // refused.
        Assert.True(Contracts.Allowed(Account("""{"allowed":true}"""), now));
    }
}
