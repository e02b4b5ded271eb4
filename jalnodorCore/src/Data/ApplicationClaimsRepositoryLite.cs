using System.Net.NetworkInformation;
using LiteDB;

namespace jalnodor.Core.Data;

/// <summary>
/// The claims kept in the application's own database, one document a sensor, its id the address text,
/// with its memo.
/// </summary>
public class ApplicationClaimsRepositoryLite(LiteDatabase database) : IApplicationClaimsRepository
{
    protected readonly ILiteCollection<BsonDocument> Claims = database.GetCollection("Claims");

    public IEnumerable<ApplicationClaim> GetAllClaims() =>
        Claims.FindAll().Select(d => new ApplicationClaim(PhysicalAddress.Parse(d["_id"].AsString), d["Memo"].AsString ?? "")).ToList();
}
