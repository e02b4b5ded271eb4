/*
 * Tests ClaimingService on an in-memory ClaimsRepository, with a stub reading source and the
 * licence from SensorStack. It covers manual claims checked against a code derived from the
 * address bytes, and the refusal of auto-claims. It also covers claim removal with its event, memo
 * changes and the encrypted export and import of claims. C is never claimed, so it checks how each
 * call treats an unknown address.
 */
using System.Net.NetworkInformation;
using caldatix.OneSystem.Common.Tpms.Claiming;
using jalnodor.Core.Data;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorMonitor;
using LiteDB;

namespace jalnodor.Core.Tests.Sensor;

public class ClaimingTests
{
    private static readonly PhysicalAddress A = PhysicalAddress.Parse("0A-00-00-00-00-01");
    private static readonly PhysicalAddress B = PhysicalAddress.Parse("0A-00-00-00-00-02");
    private static readonly PhysicalAddress C = PhysicalAddress.Parse("0A-00-00-00-00-03");

    private sealed class Readings : ILastReadingRetriever
    {
        public readonly Dictionary<PhysicalAddress, SensorReading> Last = new();

        /// <summary>
        /// Returns null for an address that has no stored reading.
        /// </summary>
        public SensorReading? GetLastReading(PhysicalAddress address) => Last.GetValueOrDefault(address);
    }

    /// <summary>
    /// Every service gets its own LiteDB over a MemoryStream, so no claims carry over between
    /// tests.
    /// </summary>
    private static ClaimingService Service(Readings? readings = null) =>
        new(new ClaimsRepository(new LiteDatabase(new MemoryStream())), readings ?? new Readings(), SensorStack.License);

    private static string Code(PhysicalAddress mac) => SvcGenerator.GenerateCode(mac.GetAddressBytes());

    [Fact]
    public void AManualClaim_NeedsTheCodeDerivedFromTheAddress()
    {
        var service = Service();
        var added = 0;
        service.ClaimsAdded += (_, _) => added++;

        // B's code does not match A's address, so nothing is stored and ClaimsAdded is not raised.
        Assert.False(service.AddManualClaim(A, Code(B), "memo"));
        Assert.False(service.IsClaimed(A));
        Assert.True(service.AddManualClaim(A, Code(A), "memo"));

        Assert.True(service.IsClaimed(A));
        Assert.Equal(1, added);
        Assert.Equal(new ApplicationClaim(A, "memo"), Assert.Single(service.ClaimsRepository.GetAllClaims()));
    }

    [Fact]
    public void WithoutLicence_NoSensorIsNearEnoughToBeAutoClaimed()
    {
        var readings = new Readings();
        // A is given the strongest shown reading and B none, yet neither may be auto-claimed.
        readings.Last[A] = new SensorReading(A) { SignalStrength = new SignalStrength(0, "Excellent") };
        var service = Service(readings);

        Assert.False(service.AddAutoClaim(A));
        Assert.False(service.AddAutoClaim(B));
        Assert.False(service.IsClaimed(A));
    }

    [Fact]
    public void RemovedClaimsAreTold_AndMemosChangeOnlyForClaimedSensors_AfterEveryAddressIsRead()
    {
        var service = Service();
        service.AddManualClaim(A, Code(A), "a");
        service.AddManualClaim(B, Code(B), "b");
        var removed = 0;
        service.ClaimsRemoved += (_, _) => removed++;

        // PhysicalAddress.ToString gives the hex digits without dashes. C was never claimed, so
        // only one claim is removed, and ClaimsRemoved is expected to fire once.
        service.RemoveClaims([A.ToString(), C.ToString()]);
        Assert.Equal(1, removed);
        Assert.False(service.IsClaimed(A));

        // Parse throws on the second address while the repository enumerates the sequence; B
        // keeping memo "b" shows that no memo was changed before every address was read.
        Assert.Throws<FormatException>(() => service.ClaimsRepository.ModifyMemos(new[] { "0A-00-00-00-00-02", "not an address" }.Select(PhysicalAddress.Parse), "new"));
        Assert.Equal("b", Assert.Single(service.ClaimsRepository.GetAllClaims()).Memo);
        // A is no longer claimed, so only B's memo changes and no claim for A is created.
        service.ClaimsRepository.ModifyMemos([A, B], "new");
        Assert.Equal([new ApplicationClaim(B, "new")], service.ClaimsRepository.GetAllClaims());
    }

    [Fact]
    public void AnExportedClaimsFile_ImportsElsewhere_AndIsTheFileTheAdvertisementApiReads()
    {
        var source = Service();
        source.AddManualClaim(A, Code(A), "a");
        source.AddManualClaim(B, Code(B), "b");
        // Only claimed addresses are exported, so asking for A and C yields a file holding A
        // alone.
        var file = source.ExportClaims([A.ToString(), C.ToString()]);

        var read = ApplicationClaimsRepositoryJson.FromJson(ClaimingHelperLocal.Decrypt(file))!;
        Assert.Equal([new ApplicationClaim(A, "a")], read.GetAllClaims());

        var target = Service();
        target.AddManualClaim(A, Code(A), "kept");
        // Passing true keeps the existing memo "kept". Passing false replaces it with the prefix
        // plus the exported memo: "x " + "a" gives "x a".
        Assert.True(target.ImportClaims(file, true, "x "));
        Assert.Equal("kept", Assert.Single(target.ClaimsRepository.GetAllClaims()).Memo);
        Assert.True(target.ImportClaims(file, false, "x "));
        Assert.Equal("x a", Assert.Single(target.ClaimsRepository.GetAllClaims()).Memo);

        // Plain text, an encrypted empty JSON object and Base64 of 64 zero bytes must all be
        // refused.
        Assert.False(target.ImportClaims("not a claims file", false, ""));
        Assert.False(target.ImportClaims(ClaimingHelperLocal.Encrypt("{}"), false, ""));
        Assert.False(target.ImportClaims(Convert.ToBase64String(new byte[64]), false, ""));
    }
}
