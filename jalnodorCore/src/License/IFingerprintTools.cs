namespace jalnodor.Core.License;

/// <summary>
/// This machine's key pair: the fingerprint is the secret key, the public fingerprint its public half.
/// </summary>
public interface IFingerprintTools
{
    byte[] Fingerprint { get; }

    byte[] PublicFingerprint { get; }

    string PublicFingerprintAsString { get; }
}
