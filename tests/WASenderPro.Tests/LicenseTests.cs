/*
 * Checks the license layer. The constructor deletes any saved license file, so each test starts
 * with no key. Activating malformed keys returns trial status and writes no file. A signed key
 * verifies only under the public key paired with its private key, and only with both of its
 * dot-separated parts intact.
 */
using WASenderPro.Core;
using WASenderPro.License;
using Xunit;

namespace WASenderPro.Tests;

public class LicenseTests
{
    public LicenseTests()
    {
        // xUnit creates a new instance for every test, so this deletion runs before each one.
        if (File.Exists(AppPaths.LicenseFile)) File.Delete(AppPaths.LicenseFile);
    }

    [Fact]
    public void Activate_RefusesBlankAndBadKeys_AndSavesNothing()
    {
        var manager = new LicenseManager();
        foreach (var key in new[] { "", "   ", "WSP-abc.def", "not a key" })
            Assert.Equal(new LicenseStatus(LicenseMode.Trial, "Invalid license key."), manager.Activate(key));
        Assert.False(File.Exists(AppPaths.LicenseFile));
    }

    [Fact]
    public void Evaluate_WithoutKey_IsTrial()
    {
        var manager = new LicenseManager();
        Assert.Equal(LicenseMode.Trial, manager.Evaluate().Mode);
        Assert.True(manager.IsTrial);
    }

    [Fact]
    public void Crypto_VerifiesOnlyUntamperedKeysUnderTheSigningPair()
    {
        var (priv, pub) = LicenseCrypto.GenerateKeyPair();
        var payload = new LicensePayload("L-1", "2030-01-31", "Pro", "a@b.c");
        var key = LicenseCrypto.Sign(payload, priv);

        Assert.Equal(payload, LicenseCrypto.Verify(key, pub));
        // The payload's ExpiryDate string "2030-01-31" comes back as a DateTime at midnight of
        // that day.
        Assert.Equal(new DateTime(2030, 1, 31), LicenseCrypto.Verify(key, pub)!.Expiry);
        Assert.Null(LicenseCrypto.Verify(key, LicenseCrypto.GenerateKeyPair().PublicKey));
        // Joins the first dot-separated part of a key signed for a 2099 expiry with the second
        // part of the original key, so neither part comes from one signing.
        var tampered = LicenseCrypto.Sign(payload with { ExpiryDate = "2099-01-31" }, priv).Split('.')[0] + "." + key.Split('.')[1];
        Assert.Null(LicenseCrypto.Verify(tampered, pub));
        // The shipped public key accepts no key made here: the program stays in trial.
        Assert.Null(LicenseCrypto.Verify(key));
    }
}
