/*
 * Tests LicenseCheck and LicenseReader on this machine's fingerprint, plus the sealing of a
 * licence request. Every check test first deletes or writes the licence file at the shared
 * LicenseCheck.LicenseFilePath, so none relies on what an earlier test left behind. Forged
 * licences come from MakeLicence, and OtherMachine supplies a second, random key for the
 * crypto_box check.
 */
using System.Security.Cryptography;
using System.Text;
using jalnodor.Core.License;
using jalnodor.License;
using Sodium;

namespace jalnodor.Core.Tests;

public class LicenseTests
{
    /// <summary>
    /// A single-member enum passed where AccessOfCharacteristicAllowed takes a visibility value;
    /// with no licence, access must be refused.
    /// </summary>
    private enum Visibility { Core }

    private static readonly FingerprintTools ThisMachine = new();

    [Fact]
    public void WithoutLicence_ModeIsNoneAndNothingIsGranted()
    {
        File.Delete(LicenseCheck.LicenseFilePath);
        var check = new LicenseCheck(ThisMachine);

        Assert.Equal(LicenseMode.None, check.LicenseMode);
        Assert.Empty(check.GetSecurityCodes);
        Assert.Null(check.GetUserSecurityCode("0-0-0"));
        Assert.Null(check.GetUserSecurityCode(0, 0, 0));
        Assert.False(check.AccessOfCharacteristicAllowed(Visibility.Core));
        Assert.True(check.GetCheckSecurityCodes());
        // This assert holds only when AutoClaimThreshold is greater than zero, as it must be
        // without a licence.
        Assert.False(0 >= check.AutoClaimThreshold);
        Assert.Equal(string.Empty, check.LicenseMemo);
        Assert.Null(check.LicenseExpirationDate);

        var reader = new LicenseReader(ThisMachine);
        Assert.False(reader.GetLicenseCheck().IsSuccess);
        Assert.False(reader.ReadLicense("secret").IsSuccess);
    }

    [Theory]
    [InlineData("text")]
    [InlineData("foreign")]
    public void CorruptOrForeignLicence_IsRefusedAndNothingStored(string kind)
    {
        File.Delete(LicenseCheck.LicenseFilePath);
        var check = new LicenseCheck(ThisMachine);

        // Both the plain text and the foreign-signed licence must be rejected without creating the
        // licence file.
        Assert.False(check.CheckAndStoreLicenseFileContent(MakeLicence(kind)));
        Assert.False(File.Exists(LicenseCheck.LicenseFilePath));
        Assert.Equal(LicenseMode.None, check.LicenseMode);
    }

    [Fact]
    public void ForeignLicenceFileOnDisk_ReadsAsNone()
    {
        // The foreign licence is written directly, bypassing CheckAndStoreLicenseFileContent, to
        // test the read path; finally removes it even if an assert fails.
        File.WriteAllText(LicenseCheck.LicenseFilePath, MakeLicence("foreign"));
        try
        {
            Assert.Equal(LicenseMode.None, new LicenseCheck(ThisMachine).LicenseMode);
            Assert.False(new LicenseReader(ThisMachine).ReadLicense("secret").IsSuccess);
        }
        finally
        {
            File.Delete(LicenseCheck.LicenseFilePath);
        }
    }

    [Fact]
    public void LicenseRequest_IsBoxedWithTheMachineKey()
    {
        var json = new LicenseRequest(ThisMachine.FingerprintAsString).ToJson();
        var other = new OtherMachine();

        var bytes = Convert.FromBase64String(LicenseHelperLocal.Encrypt(json, ThisMachine));
        // The ciphertext is split after byte 32: bytes 32 to 55 are the 24-byte crypto_box nonce
        // and the rest is the box. The first 32 bytes are not used here.
        var (nonce, box) = (bytes[32..56], bytes[56..]);

        // crypto_box is keyed by both sides' keys: the machine's own secret with the vendor key opens it.
        Assert.Equal(json, Encoding.UTF8.GetString(PublicKeyBox.Open(box, nonce, ThisMachine.Fingerprint, LicenseHelperLocal.VendorBoxKey)));
        // Opening with another machine's secret fails authentication, which Sodium reports as a
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => PublicKeyBox.Open(box, nonce, other.Fingerprint, LicenseHelperLocal.VendorBoxKey));
    }

    /// <summary>
    /// A licence for this machine in every respect but the signature: none, or one by a key that is
    /// not the vendor's.
    /// </summary>
    private static string MakeLicence(string kind)
    {
        // The $$ raw string keeps single braces as JSON, so only the doubled braces interpolate;
        // the expiry is one year ahead in round-trip "O" format.
        var payload = Encoding.UTF8.GetBytes($$"""
            {"fingerprint":"{{ThisMachine.PublicFingerprintAsString}}","mode":3,"expirationDate":"{{DateTimeOffset.UtcNow.AddYears(1):O}}",
             "securityCodes":[{"alias":"A","manuId":1,"seriesId":2,"teamId":3}],"clientSecrets":["secret"]}
            """);
        // "text" is not Base64 at all. Every other kind is signed with a freshly generated key
        // pair, so the signature can never check against the vendor key.
        return kind switch
        {
            "text" => "not a licence",
            _ => Convert.ToBase64String(PublicKeyAuth.Sign(payload, PublicKeyAuth.GenerateKeyPair().PrivateKey))
        };
    }

    /// <summary>
    /// A second machine with a random 32-byte secret, whose public key is derived from that secret.
    /// </summary>
    private class OtherMachine : IFingerprintTools
    {
        public byte[] Fingerprint { get; } = RandomNumberGenerator.GetBytes(32);
        public byte[] PublicFingerprint => PublicKeyBox.GenerateKeyPair(Fingerprint).PublicKey;
        public string PublicFingerprintAsString => Convert.ToBase64String(PublicFingerprint);
    }
}
