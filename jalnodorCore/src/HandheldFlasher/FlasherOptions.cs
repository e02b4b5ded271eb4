// Stand-in for the handheld tool's protocol, which is not in this code: the tool is modelled as a
// USB drive with HANDHELD.TXT at its root, onto which the firmware is copied as FIRMWARE.BIN.
namespace jalnodor.Core.HandheldFlasher;

/// <summary>
/// The handheld tool's firmware files ("&lt;version&gt;.bin") ship in FirmwareFolder. The tool shows
/// up as a USB drive with HANDHELD.TXT at its root, whose first line is its firmware version; the
/// removable drives are searched for it unless ToolRoots names the folders to look in.
/// </summary>
public class FlasherOptions
{
    public string FirmwareFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "HandheldFirmware");
    public string[]? ToolRoots { get; set; }
}
