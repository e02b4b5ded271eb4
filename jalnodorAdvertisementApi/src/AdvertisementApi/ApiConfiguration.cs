namespace jalnodor.AdvertisementApi;

/// <summary>
/// The "ApiConfiguration" section of the settings; the file at ApplicationPaths.ApiCustomSettingsPath
/// overrides appsettings.json.
/// </summary>
public class ApiConfiguration
{
    /// <summary>
    /// The DCS instances whose advertisements are read.
    /// </summary>
    public List<Receiver> receivers { get; set; } = [];

    public bool EnableExtendedLogging { get; set; }

    /// <summary>
    /// Shows only the sensors in the claims file, and hides those whose code alias is in FilteredSecurityCodes.
    /// </summary>
    public bool EnableFiltering { get; set; }

    public List<string> FilteredSecurityCodes { get; set; } = [];

    public string? ClaimsFilePath { get; set; }

    /// <summary>
    /// In seconds; 5 when not set.
    /// </summary>
    public double? SampleTime { get; set; }

    public class Receiver
    {
        public required string title { get; set; }

        /// <summary>
        /// host:port of the DCS, without a scheme.
        /// </summary>
        public required string address { get; set; }
    }
}
