using System.Net.NetworkInformation;
using caldatix.OneSystem.Common.Tpms.Claiming;
using jalnodor.Core.Data;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.SensorMonitor;

namespace jalnodor.Core.Sensor.Claiming;

/// <summary>
/// Which sensors the user has claimed: by the code printed on the sensor, or, when the licence
/// allows, by holding the sensor near the receiver. Claims files carry claims between machines.
/// </summary>
public class ClaimingService(ClaimsRepository claimsRepository, ILastReadingRetriever lastReadingRetriever, LicenseCheck licenseCheck)
{
    public class ClaimsAddedEventArgs : EventArgs;

    public class ClaimsRemovedEventArgs : EventArgs;

    public event EventHandler<ClaimsAddedEventArgs>? ClaimsAdded;

    public event EventHandler<ClaimsRemovedEventArgs>? ClaimsRemoved;

    public ClaimsRepository ClaimsRepository { get; } = claimsRepository;

    public bool IsClaimed(PhysicalAddress mac) => ClaimsRepository.IsClaimed(mac);

    /// <summary>
    /// Claims the sensor when its last reading's signal is at least the licence's auto-claim threshold.
    /// </summary>
    public bool AddAutoClaim(PhysicalAddress mac)
    {
        if (!(lastReadingRetriever.GetLastReading(mac)?.SignalStrength?.Rssi >= licenseCheck.AutoClaimThreshold))
        {
            return false;
        }
        Add([new ApplicationClaim(mac, ClaimsRepository.GetMemo(mac) ?? "")]);
        return true;
    }

    /// <summary>
    /// Claims the sensor when the code is the one derived from its address.
    /// </summary>
    public bool AddManualClaim(PhysicalAddress mac, string code, string memo)
    {
        if (code != SvcGenerator.GenerateCode(mac.GetAddressBytes()))
        {
            return false;
        }
        Add([new ApplicationClaim(mac, memo)]);
        return true;
    }

    public void RemoveClaims(List<string> macs)
    {
        foreach (var mac in macs)
        {
            ClaimsRepository.Remove(PhysicalAddress.Parse(mac));
        }
        ClaimsRemoved?.Invoke(this, new ClaimsRemovedEventArgs());
    }

    /// <summary>
    /// The claims of the given sensors that are claimed, as an encrypted claims file.
    /// </summary>
    public string ExportClaims(List<string> macs)
    {
        var wanted = macs.Select(PhysicalAddress.Parse).ToHashSet();
        return ClaimingHelperLocal.Encrypt(ApplicationClaimsRepositoryJson.ToJson(ClaimsRepository.GetAllClaims().Where(c => wanted.Contains(c.Mac))));
    }

    /// <summary>
    /// Claims the sensors of an encrypted claims file; their memos get the prefix, or, when skipped,
    /// claimed sensors keep theirs. False when the file cannot be read.
    /// </summary>
    public bool ImportClaims(string fileContent, bool skipMemos, string memoPrefix)
    {
        ApplicationClaimsRepositoryJson? file;
        try
        {
            file = ApplicationClaimsRepositoryJson.FromJson(ClaimingHelperLocal.Decrypt(fileContent));
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return false;
        }
        if (file is null)
        {
            return false;
        }
        Add(file.GetAllClaims()
            .Select(c => c with { Memo = skipMemos ? ClaimsRepository.GetMemo(c.Mac) ?? "" : memoPrefix + c.Memo })
            .ToList());
        return true;
    }

    private void Add(IReadOnlyList<ApplicationClaim> claims)
    {
        foreach (var claim in claims)
        {
            ClaimsRepository.Set(claim.Mac, claim.Memo);
        }
        ClaimsAdded?.Invoke(this, new ClaimsAddedEventArgs());
    }
}
