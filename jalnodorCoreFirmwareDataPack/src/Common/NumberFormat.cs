namespace jalnodor.Core.FirmwareDataPack.Common;

/// <summary>
/// How a number is shown: the name goes to the user interface as it is.
/// </summary>
public enum NumberFormat
{
    Decimal,
    Hex
}

public static class NumberFormatParser
{
    /// <summary>
    /// The format is optional: "HEX" (any case) gives Hex, anything else, or none, gives Decimal.
    /// </summary>
    public static NumberFormat Parse(string? format) =>
        string.Equals(format?.Trim(), "hex", StringComparison.OrdinalIgnoreCase) ? NumberFormat.Hex : NumberFormat.Decimal;
}
