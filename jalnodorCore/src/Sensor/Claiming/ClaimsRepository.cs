using System.Net.NetworkInformation;
using jalnodor.Core.Data;
using LiteDB;

namespace jalnodor.Core.Sensor.Claiming;

/// <summary>
/// 1System's claims, in Claims.lite, kept as the application claims repository reads them.
/// </summary>
public class ClaimsRepository : ApplicationClaimsRepositoryLite
{
    public ClaimsRepository() : this(LiteDatabases.Open("Claims.lite"))
    {
    }

    internal ClaimsRepository(LiteDatabase database) : base(database)
    {
    }

    /// <summary>
    /// Reads every address before changing any memo.
    /// </summary>
    public void ModifyMemos(IEnumerable<PhysicalAddress> macs, string memo)
    {
        foreach (var mac in macs.ToList().Where(IsClaimed))
        {
            Set(mac, memo);
        }
    }

    internal bool IsClaimed(PhysicalAddress mac) => Claims.Exists(Query.EQ("_id", mac.ToString()));

    internal string? GetMemo(PhysicalAddress mac) => Claims.FindById(mac.ToString())?["Memo"].AsString;

    internal void Set(PhysicalAddress mac, string memo) => Claims.Upsert(new BsonDocument { ["_id"] = mac.ToString(), ["Memo"] = memo });

    internal bool Remove(PhysicalAddress mac) => Claims.Delete(mac.ToString());
}
