namespace jalnodor.Core.License;

/// <summary>
/// A security code granted by the licence; the alias is what the user sees instead of the three IDs.
/// </summary>
public record UserSecurityCode(string alias, long manuId, long seriesId, long teamId);
