namespace jalnodor.Core;

/// <summary>
/// A firmware version as "Major.Minor" (the data pack's version) plus the build, which ECUs report
/// as a third number.
/// </summary>
public sealed record FirmwareVersion(Version CurVersionWithoutBuildnumber, string Patch)
{
    public string CurValue => CurVersionWithoutBuildnumber.ToString(2);

    /// <summary>
    /// Reads "Major.Minor" or "Major.Minor.Build"; null for anything else.
    /// </summary>
    public static FirmwareVersion? Make(string? version)
    {
        var parts = version?.Split('.') ?? [];
        return parts.Length is 2 or 3 && int.TryParse(parts[0], out var major) && int.TryParse(parts[1], out var minor)
            && major >= 0 && minor >= 0
            ? new FirmwareVersion(new Version(major, minor), parts.Length == 3 ? parts[2] : "0")
            : null;
    }

    /// <summary>
    /// The build is left out: builds of one version share a data pack, and projects name the pack's
    /// version only.
    /// </summary>
    public bool Equals(FirmwareVersion? other) =>
        other is not null && CurVersionWithoutBuildnumber == other.CurVersionWithoutBuildnumber;

    public override int GetHashCode() => CurVersionWithoutBuildnumber.GetHashCode();
}
