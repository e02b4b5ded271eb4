using System.Text.Json;
using jalnodor.Core.Utilities;
using Serilog;

namespace jalnodor.Core.License;

/// <summary>
/// The licence of this machine, kept under ApplicationPaths.ProgramData. A missing, foreign, corrupt
/// or expired licence reads as LicenseMode.None: no codes, no characteristic access.
/// </summary>
public class LicenseCheck
{
    internal static readonly string LicenseFilePath = Path.Combine(ApplicationPaths.ProgramData, "License.bf1lic");

    /// <summary>
    /// Used when a licence names no payload key.
    /// </summary>
    private static readonly byte[] DefaultPayloadKey = new byte[32];

    private readonly IFingerprintTools FingerprintTools;
    private LicensePayload? Payload;

    public LicenseCheck(IFingerprintTools fingerprintTools)
    {
        FingerprintTools = fingerprintTools;
        if (File.Exists(LicenseFilePath))
        {
            Payload = Read(File.ReadAllText(LicenseFilePath));
        }
    }

    /// <summary>
    /// The licence while it is unexpired; checked on every read.
    /// </summary>
    private LicensePayload? Valid => Unexpired(Payload);

    public LicenseMode LicenseMode => Valid?.mode ?? LicenseMode.None;

    public DateTimeOffset? LicenseExpirationDate => Valid?.expirationDate;

    public DateTimeOffset? ServerExpirationDate => Valid?.serverExpirationDate;

    public string LicenseMemo => Valid?.memo ?? string.Empty;

    /// <summary>
    /// The signal strength (dBm) from which an unclaimed sensor counts as near; never without a licence.
    /// </summary>
    public int AutoClaimThreshold => Valid?.autoClaimThreshold ?? int.MaxValue;

    public IEnumerable<UserSecurityCode> GetSecurityCodes => Valid?.securityCodes ?? [];

    public byte[] PayloadKeyOrDefault => Valid?.payloadKey is { Length: 32 } key ? key : DefaultPayloadKey;

    public string? FiaSpecialCode => Valid?.fiaSpecialCode;

    public UserSecurityCode? GetUserSecurityCode(string alias) => GetSecurityCodes.FirstOrDefault(c => c.alias == alias);

    public UserSecurityCode? GetUserSecurityCode(long manuId, long seriesId, long teamId) =>
        GetSecurityCodes.FirstOrDefault(c => c.manuId == manuId && c.seriesId == seriesId && c.teamId == teamId);

    /// <summary>
    /// Whether writes must keep to the licensed security codes; always so without a licence.
    /// </summary>
    public bool GetCheckSecurityCodes() => Valid?.checkSecurityCodes ?? true;

    /// <summary>
    /// Whether the licence grants the characteristic visibility level, matched by its name.
    /// </summary>
    public bool AccessOfCharacteristicAllowed(Enum visibility) =>
        Valid?.characteristicAccess?.Contains(visibility.ToString()) ?? false;

    internal bool ClientSecretAllowed(string? clientSecret) =>
        clientSecret is not null && (clientSecret == FiaSpecialCode || (Valid?.clientSecrets?.Contains(clientSecret) ?? false));

    /// <summary>
    /// Stores the licence and uses it from now on, if it is signed by the vendor, issued for this
    /// machine and unexpired; otherwise changes nothing and returns false.
    /// </summary>
    public bool CheckAndStoreLicenseFileContent(string content)
    {
        if (Unexpired(Read(content)) is not { } payload)
        {
            return false;
        }

        File.WriteAllText(LicenseFilePath, content);
        Payload = payload;
        return true;
    }

    private static LicensePayload? Unexpired(LicensePayload? payload) =>
        payload is not null && !(payload.expirationDate <= DateTimeOffset.UtcNow) ? payload : null;

    private LicensePayload? Read(string content)
    {
        var text = LicenseHelperLocal.Verify(content);
        if (text is null)
        {
            Log.Warning("Licence refused: not signed by the vendor");
            return null;
        }

        try
        {
            var payload = JsonSerializer.Deserialize<LicensePayload>(text);
            if (payload?.fingerprint == FingerprintTools.PublicFingerprintAsString)
            {
                return payload;
            }
            Log.Warning("Licence refused: issued for another machine");
        }
        catch (JsonException e)
        {
            Log.Warning(e, "Licence refused: unreadable");
        }
        return null;
    }

    /// <summary>
    /// The signed content of a licence file.
    /// </summary>
    private record LicensePayload(
        string fingerprint,
        LicenseMode mode,
        DateTimeOffset? expirationDate,
        DateTimeOffset? serverExpirationDate,
        string? memo,
        int? autoClaimThreshold,
        bool? checkSecurityCodes,
        List<UserSecurityCode>? securityCodes,
        List<string>? characteristicAccess,
        byte[]? payloadKey,
        string? fiaSpecialCode,
        List<string>? clientSecrets);
}
