namespace jalnodor.Core.License;

/// <summary>
/// None (the default) means no valid licence: no security codes and no characteristic access.
/// </summary>
public enum LicenseMode
{
    None,
    Random,
    Trial,
    Dealer
}
