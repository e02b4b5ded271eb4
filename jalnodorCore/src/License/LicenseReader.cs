using jalnodor.Core.Utilities;

namespace jalnodor.Core.License;

/// <summary>
/// Reads the stored licence afresh on each call, for callers that need a valid one.
/// </summary>
public class LicenseReader(IFingerprintTools fingerprintTools)
{
    public IFingerprintTools FingerprintTools { get; } = fingerprintTools;

    public Result<LicenseCheck, string> GetLicenseCheck()
    {
        var check = new LicenseCheck(FingerprintTools);
        return check.LicenseMode == LicenseMode.None
            ? Result<LicenseCheck, string>.Error("No valid licence on this machine.")
            : check;
    }

    /// <summary>
    /// The licence, if valid and the client secret is one it names (or its FIA special code).
    /// </summary>
    public Result<LicenseCheck, string> ReadLicense(string? clientSecret) =>
        GetLicenseCheck().Bind(check => check.ClientSecretAllowed(clientSecret)
            ? check
            : Result<LicenseCheck, string>.Error("Client secret not accepted."));
}
