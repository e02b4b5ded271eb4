/*
 * Tests Flasher against temporary folders: a firmware store, a tool drive holding HANDHELD.TXT and
 * a drive without it. The constructor fills the store, and Dispose deletes all three folders after
 * each test. xUnit builds a new instance for each test, so every test starts with fresh folders.
 */
using jalnodor.Core.HandheldFlasher;
using Microsoft.Extensions.Options;

namespace jalnodor.Core.Tests.HandheldFlasher;

/// <summary>
/// The tool's drive is a folder here, with the tool's HANDHELD.TXT.
/// </summary>
public class FlasherTests : IDisposable
{
    private readonly string Firmware = Directory.CreateTempSubdirectory().FullName;
    private readonly string Tool = Directory.CreateTempSubdirectory().FullName;
    private readonly string NoTool = Directory.CreateTempSubdirectory().FullName;

    public FlasherTests()
    {
        File.WriteAllText(Path.Combine(Tool, "HANDHELD.TXT"), "1.2\nserial 0042\n");
        // "1.10.bin" must win over "1.9.bin", so names are compared as versions and not as
        // strings, and "notes.bin" has no version to offer.
        File.WriteAllBytes(Path.Combine(Firmware, "1.10.bin"), new byte[200_000]);
        File.WriteAllBytes(Path.Combine(Firmware, "1.9.bin"), [1]);
        File.WriteAllBytes(Path.Combine(Firmware, "notes.bin"), [2]);
    }

    private Flasher Flasher(params string[] roots) =>
        new(Options.Create(new FlasherOptions { FirmwareFolder = Firmware, ToolRoots = roots }));

    [Fact]
    public async Task TheNewestFirmwareIsOffered_AndCopiedOntoTheToolWithProgress()
    {
        // NoTool comes first, so the flasher must skip a root without HANDHELD.TXT to find the
        // tool.
        var flasher = Flasher(NoTool, Tool);

        Assert.Equal(new FirmwareRecord(new Version(1, 10), "1.10.bin", "1.2"), (await flasher.PrepareFlashFirmware(CancellationToken.None)).Force());

        var progress = new List<int>();
        Assert.True((await flasher.FlashFirmware(progress.Add, CancellationToken.None)).IsSuccess);
        Assert.Equal(200_000, new FileInfo(Path.Combine(Tool, "FIRMWARE.BIN")).Length);
        // The values fit a copy in 65,536-byte blocks with the percentage rounded down. For
        // example, 65,536 of 200,000 is 32.8, giving 32, then 65.5 gives 65, 98.3 gives 98, then
        // 100 at the end and 100 once more.
        Assert.Equal([32, 65, 98, 100, 100], progress);
    }

    [Fact]
    public async Task WithoutTheToolOrFirmware_NothingIsFlashed()
    {
        Assert.Equal("The handheld tool was not found. Connect it by USB.",
            (await Flasher(NoTool).FlashFirmware(_ => { }, CancellationToken.None)).ForceError());

        // With the store emptied, preparing must fail and no FIRMWARE.BIN may appear on the tool.
        foreach (var file in Directory.GetFiles(Firmware))
            File.Delete(file);
        Assert.Equal("No firmware for the handheld tool is available.",
            (await Flasher(Tool).PrepareFlashFirmware(CancellationToken.None)).ForceError());
        Assert.False(File.Exists(Path.Combine(Tool, "FIRMWARE.BIN")));
    }

    public void Dispose()
    {
        foreach (var folder in new[] { Firmware, Tool, NoTool })
            Directory.Delete(folder, true);
    }
}
