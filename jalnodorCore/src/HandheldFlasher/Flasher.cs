// Stand-in for the handheld tool's protocol, which is not in this code: the tool is modelled as a
// USB drive with HANDHELD.TXT at its root, onto which the firmware is copied as FIRMWARE.BIN.
using jalnodor.Core.Utilities;
using Microsoft.Extensions.Options;

namespace jalnodor.Core.HandheldFlasher;

/// <summary>
/// Updates the handheld tool: the newest firmware file is copied onto the tool's drive as
/// FIRMWARE.BIN, which the tool flashes itself with once it is unplugged.
/// </summary>
public class Flasher
{
    internal const string ToolInfoFile = "HANDHELD.TXT";
    internal const string ToolFirmwareFile = "FIRMWARE.BIN";
    private const int ChunkSize = 64 * 1024;

    private readonly FlasherOptions Options;

    public Flasher(IOptions<FlasherOptions> options)
    {
        Options = options.Value;
    }

    public Task<Result<FirmwareRecord, string>> PrepareFlashFirmware(CancellationToken cancellationToken) =>
        Task.FromResult(Prepare().Map(x => x.Record));

    /// <summary>
    /// Tells the percentage copied after each chunk.
    /// </summary>
    public async Task<Result<Unit, string>> FlashFirmware(Action<int> progressPercent, CancellationToken cancellationToken)
    {
        var prepared = Prepare();
        if (!prepared.IsSuccess)
            return Result<Unit, string>.Error(prepared.ForceError());
        var (record, toolRoot) = prepared.Force();

        await using (var source = File.OpenRead(Path.Combine(Options.FirmwareFolder, record.FileName)))
        await using (var target = File.Create(Path.Combine(toolRoot, ToolFirmwareFile)))
        {
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                progressPercent((int)(target.Length * 100 / Math.Max(source.Length, 1)));
            }
        }
        progressPercent(100);
        return new Unit();
    }

    private Result<(FirmwareRecord Record, string ToolRoot), string> Prepare()
    {
        var roots = Options.ToolRoots ?? DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToArray();
        var toolRoot = roots.FirstOrDefault(r => File.Exists(Path.Combine(r, ToolInfoFile)));
        if (toolRoot is null)
            return Result<(FirmwareRecord, string), string>.Error("The handheld tool was not found. Connect it by USB.");

        var newest = Directory.Exists(Options.FirmwareFolder)
            ? Directory.EnumerateFiles(Options.FirmwareFolder, "*.bin")
                .Select(f => (file: Path.GetFileName(f), version: Version.TryParse(Path.GetFileNameWithoutExtension(f), out var v) ? v : null))
                .Where(x => x.version is not null)
                .OrderBy(x => x.version).LastOrDefault()
            : default;
        if (newest.version is null)
            return Result<(FirmwareRecord, string), string>.Error("No firmware for the handheld tool is available.");

        var installed = File.ReadLines(Path.Combine(toolRoot, ToolInfoFile)).FirstOrDefault()?.Trim() ?? "";
        return (new FirmwareRecord(newest.version, newest.file, installed), toolRoot);
    }
}
