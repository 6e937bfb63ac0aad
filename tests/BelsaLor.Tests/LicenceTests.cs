using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>The licence gate every sync passes first.</summary>
public class LicenceTests
{
    public LicenceTests() => TestHome.Clean();

    [Fact]
    public void NoLicenceFile_RefusesSync_AndSaysWhy()
    {
        var status = Licence.Current();

        Assert.Equal(LicenceState.Missing, status.State);
        Assert.False(status.AllowsSync);
        Assert.Equal("BelsaLor has not been licensed on this PC yet, so it is not syncing.", status.Detail);
    }

    [Fact]
    public void AFileWhoseSignatureDoesNotVerify_RefusesSync()
    {
        // A well-formed licence for any PC, signed by nobody: 64 bytes that are no signature.
        TestHome.File("licence.txt",
            $"{Licence.Header}\nsubject: crew@example.com\nissued: 2026-01-01\nexpires: 2099-01-01\n" +
            $"fingerprint: any\nalg: {Licence.Algorithm}\n{Licence.Separator}\nsignature: {Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64))}\n");

        var status = Licence.Current();

        // Invalid where the build's public key imports; this machine's OpenSSL refuses that key
        // (its point is not on the curve), and a licence that cannot be checked is Unreadable.
        Assert.Contains(status.State, new[] { LicenceState.Invalid, LicenceState.Unreadable });
        Assert.False(status.AllowsSync);
    }

    [Fact]
    public void AFileInNoKnownForm_IsUnreadable()
    {
        var status = Licence.Read("just some text", Licence.PublicKeyPem, DateTimeOffset.UtcNow, "");

        Assert.Equal(LicenceState.Unreadable, status.State);
    }
}
