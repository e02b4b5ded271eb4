using System.Net.NetworkInformation;
using System.Text.Json;

namespace jalnodor.Core.Data;

/// <summary>
/// The claims of a claims file, as JSON: {"claims":[{"mac":"AA-BB-CC-DD-EE-FF","memo":"..."}, ...]}.
/// </summary>
public class ApplicationClaimsRepositoryJson : IApplicationClaimsRepository
{
    private readonly List<ApplicationClaim> Claims;

    private ApplicationClaimsRepositoryJson(List<ApplicationClaim> claims) => Claims = claims;

    /// <summary>
    /// Null when the text is not such JSON or names an address that cannot be read.
    /// </summary>
    public static ApplicationClaimsRepositoryJson? FromJson(string json)
    {
        try
        {
            var file = JsonSerializer.Deserialize<ClaimsFile>(json);
            return file?.claims is null ? null : new(file.claims.Select(c => new ApplicationClaim(PhysicalAddress.Parse(c.mac), c.memo ?? "")).ToList());
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentNullException)
        {
            return null;
        }
    }

    public IEnumerable<ApplicationClaim> GetAllClaims() => Claims;

    public static string ToJson(IEnumerable<ApplicationClaim> claims) =>
        JsonSerializer.Serialize(new ClaimsFile(claims.Select(c => new ClaimEntry(BitConverter.ToString(c.Mac.GetAddressBytes()), c.Memo)).ToList()));

    private record ClaimsFile(List<ClaimEntry>? claims);

    private record ClaimEntry(string mac, string? memo);
}
