using System.Security.Cryptography;
using System.Text;
using Sodium;

namespace jalnodor.Core.Sensor.Claiming;

/// <summary>
/// The crypto of claims files, which 1System exports and the AdvertisementApi reads: base64 of a
/// 24-byte nonce followed by a secret box under the product's claims key.
/// </summary>
public static class ClaimingHelperLocal
{
    /// <summary>
    /// Placeholder for the product's claims key, which is not in this code: the SHA-256 of the text
    /// "jalnodor claims file key placeholder".
    /// </summary>
    private static readonly byte[] ClaimsKey = SHA256.HashData(Encoding.UTF8.GetBytes("jalnodor claims file key placeholder"));

    private const int NonceLength = 24;

    public static string Encrypt(string text)
    {
        var nonce = SecretBox.GenerateNonce();
        return Convert.ToBase64String([.. nonce, .. SecretBox.Create(Encoding.UTF8.GetBytes(text), nonce, ClaimsKey)]);
    }

    /// <summary>
    /// Throws when the content is not base64 or was not made with the claims key.
    /// </summary>
    public static string Decrypt(string content)
    {
        var bytes = Convert.FromBase64String(content.Trim());
        return Encoding.UTF8.GetString(SecretBox.Open(bytes[NonceLength..], bytes[..NonceLength], ClaimsKey));
    }
}
