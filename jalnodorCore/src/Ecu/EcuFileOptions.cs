namespace jalnodor.Core.Ecu;

/// <summary>
/// Files for the ECUs that 1System hands the DCS besides the data packs, as paths: the DBC file that
/// decodes the ECUs' CAN messages, and the vendor's seed&amp;key libraries that unlock an ECU for
/// writing and flashing (the DCS keeps the one of its own bitness). Without a DBC file no signals are
/// followed.
/// </summary>
public class EcuFileOptions
{
    public string? DbcFile { get; set; }
    public string? SeedAndKey32 { get; set; }
    public string? SeedAndKey64 { get; set; }
}
