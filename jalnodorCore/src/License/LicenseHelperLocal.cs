using System.Security.Cryptography;
using System.Text;
using Sodium;

namespace jalnodor.Core.License;

/// <summary>
/// The licence crypto on this side: requests and reports are encrypted to the vendor, licences are
/// verified against the vendor's signature.
/// </summary>
public static class LicenseHelperLocal
{
    /// <summary>
    /// Placeholder for the vendor's Ed25519 public key, which is not in this code: the SHA-256 of the
    /// text "jalnodor vendor public key placeholder 53", the first such text whose hash is a usable key.
    /// No one holds its secret half, so requests encrypt but every licence is refused.
    /// </summary>
    private static readonly byte[] VendorPublicKey =
        Convert.FromHexString("A04517356F05248283CD37A8EC65B7D0D3A3409D15C51B04E681DC14936DDB86");

    internal static byte[] VendorBoxKey => PublicKeyAuth.ConvertEd25519PublicKeyToCurve25519PublicKey(VendorPublicKey);

    /// <summary>
    /// Base64 of this machine's public key, the nonce and the box, so the vendor can open it with its
    /// secret key.
    /// </summary>
    public static string Encrypt(string text, IFingerprintTools fingerprintTools)
    {
        var nonce = PublicKeyBox.GenerateNonce();
        var box = PublicKeyBox.Create(Encoding.UTF8.GetBytes(text), nonce, fingerprintTools.Fingerprint, VendorBoxKey);
        return Convert.ToBase64String([.. fingerprintTools.PublicFingerprint, .. nonce, .. box]);
    }

    /// <summary>
    /// The signed text of a licence file, or null when it is not base64 or not signed by the vendor.
    /// </summary>
    internal static string? Verify(string content)
    {
        try
        {
            return Encoding.UTF8.GetString(PublicKeyAuth.Verify(Convert.FromBase64String(content.Trim()), VendorPublicKey));
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
