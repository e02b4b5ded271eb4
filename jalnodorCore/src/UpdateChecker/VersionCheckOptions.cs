namespace jalnodor.Core.UpdateChecker;

/// <summary>
/// Where the vendor's update server is; set in the program's settings.
/// </summary>
public class VersionCheckOptions
{
    public string Url { get; set; } = string.Empty;
}
