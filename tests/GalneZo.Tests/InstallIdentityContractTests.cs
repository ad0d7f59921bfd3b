/*
 * Checks InstallIdentityContract.ValidClaim against a fixed now and the Ticket format. With the
 * other arguments fixed, a claim is refused when the product differs, the two session numbers
 * differ, the fourth argument is in the future or more than 300 s old, or the second argument lies
 * 26 s before or 6 s after now, while 10 s before is accepted.
 */
using GalneZo.Core;

namespace GalneZo.Tests;

public class InstallIdentityContractTests
{
    private const long Now = 1_800_000_000;

    [Fact]
    public void AcceptsAFreshClaimAndTicket()
    {
        Assert.True(InstallIdentityContract.ValidClaim(InstallIdentityContract.Product, Now - 10, 2, Now - 20, 2, Now));
        // Ticket returns a 32-character lowercase hex value unchanged; the uppercase form is
        // refused.
        Assert.Equal("0123456789abcdef0123456789abcdef", InstallIdentityContract.Ticket("0123456789abcdef0123456789abcdef"));
    }

    [Fact]
    public void RefusesOtherProductSessionAndTimes()
    {
        Assert.False(InstallIdentityContract.ValidClaim("other", Now, 2, Now - 20, 2, Now));
        Assert.False(InstallIdentityContract.ValidClaim(InstallIdentityContract.Product, Now, 3, Now - 20, 2, Now));
        Assert.False(InstallIdentityContract.ValidClaim(InstallIdentityContract.Product, Now, 2, Now + 1, 2, Now));
        Assert.False(InstallIdentityContract.ValidClaim(InstallIdentityContract.Product, Now, 2, Now - 301, 2, Now));
        Assert.False(InstallIdentityContract.ValidClaim(InstallIdentityContract.Product, Now - 26, 2, Now - 20, 2, Now));
        Assert.False(InstallIdentityContract.ValidClaim(InstallIdentityContract.Product, Now + 6, 2, Now - 20, 2, Now));
        Assert.Equal("invalid_installation_ticket",
            Assert.Throws<ClientFailure>(() => InstallIdentityContract.Ticket("0123456789ABCDEF0123456789ABCDEF")).Code);
    }
}
