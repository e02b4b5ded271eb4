/*
 * Gives every claimed sensor; implemented over a JSON file and LiteDB.
 */
namespace jalnodor.Core.Data;

public interface IApplicationClaimsRepository
{
    IEnumerable<ApplicationClaim> GetAllClaims();
}
