namespace caldatix.OneSystem.Common.Tpms.Payload;

/// <summary>
/// Multiplies the raw pressure count. Raw 100 gives 250 kPa at NormalRange and 500 kPa at
/// ExtendedRange.
/// </summary>
internal static class PressureFactor
{
    /// <summary>
    /// Used with TpmsIr, default
    /// </summary>
    public const double NormalRange = 2.5;

    /// <summary>
    /// Used with TpmsIr2 
    /// </summary>
    public const double ExtendedRange = 5;
}
