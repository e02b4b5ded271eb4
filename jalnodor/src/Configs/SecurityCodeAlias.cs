/*
 * Maps a user's security code both ways through LicenseCheck lookups: from the manuId, seriesId
 * and teamId triple to its alias, and from an alias back to that triple.
 */
using jalnodor.Core.License;

namespace jalnodor.Configs;

public static class SecurityCodeAlias
{
    public static string FromValues(long manuId, long seriesId, long teamId, LicenseCheck licenseCheck)
    {
        var securityCode = licenseCheck.GetUserSecurityCode(manuId, seriesId, teamId);
        // A lookup with no match gives the text "Unknown" instead of null.
        return securityCode is not null ? securityCode.alias : "Unknown";
    }

    public static SecurityCodeId? GetValuesForAlias(string alias, LicenseCheck licenseCheck)
    {
        var securityCode = licenseCheck.GetUserSecurityCode(alias);
        // Null here means no code matched the alias.
        return securityCode is not null
            ? new SecurityCodeId(securityCode.manuId, securityCode.seriesId, securityCode.teamId)
            : null;
    }

    public record SecurityCodeId(long manu, long seriesId, long teamId);
}
