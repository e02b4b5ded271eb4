namespace jalnodor.Core.HandheldFlasher;

/// <summary>
/// The firmware on offer for the connected tool, and the one it has.
/// </summary>
public record FirmwareRecord(Version Version, string FileName, string InstalledVersion);
