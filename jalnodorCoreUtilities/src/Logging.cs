/*
 * Sets up the Serilog logger for the application, writing to a file in the per-instance data
 * folder. It then packs a diagnostic report and the log files into a zip next to that file.
 * MakeDefaultLogger must run first, because it records LogPath. Until then, CreateAppInfo returns
 * null. The level switch is shared, so other code can change the minimum level at runtime.
 * DefaultLoggingLevel keeps the configured level for reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ILogger = Serilog.ILogger;

namespace jalnodor.Core.Utilities;

public static class Logging
{
    public static LogEventLevel DefaultLoggingLevel { get; private set; } = LogEventLevel.Information;

    public static readonly LoggingLevelSwitch LoggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

    private static string LogPath;

    public static Logger MakeDefaultLogger(
        IConfiguration configuration,
        string logFileName)
    {
        // The level name is matched ignoring case. A value that does not parse leaves the previous
        // DefaultLoggingLevel in place.
        if (Enum.TryParse(configuration["Serilog:MinimumLevel"] ?? "Information", true, out LogEventLevel level))
        {
            DefaultLoggingLevel = level;
        }

        LoggingLevelSwitch.MinimumLevel = DefaultLoggingLevel;
        // The switch is applied after ReadFrom.Configuration, so it sets the minimum level.
        return new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .MinimumLevel.ControlledBy(LoggingLevelSwitch)
            .Enrich.FromLogContext()
            .WriteTo.File(LogPath = Path.Combine(ApplicationPaths.ProgramData, logFileName),
                fileSizeLimitBytes: 1024 * 1024 * 1024, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 10)
            .CreateLogger();
    }

    /// <summary>
    /// maxAgeInDays of 0 means every .log file is included. The work runs on the thread pool, and
    /// the returned task holds the zip path.
    /// </summary>
    public static Task<string> CreateAppInfo(uint maxAgeInDays = 0, params (string Name, string Value)[] extraInfo)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrEmpty(LogPath))
                return null;

            var now = DateTime.Now;
            var logDir = Path.GetDirectoryName(LogPath);
            var info = new StringBuilder();
            info.AppendLine($"System Information:");
            info.AppendLine($"-------------------");
            info.AppendLine($"Local time: {now.ToShortDateString()} {now.ToString("HH:mm:ss")}");
            info.AppendLine($"OS Version: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64 Bit" : "32 Bit")}), {Environment.ProcessorCount} Core's");
            info.AppendLine($"CLR Version: {Environment.Version}");
            var proc = Process.GetCurrentProcess();
            info.AppendLine($"Process: {proc.ProcessName} v{ThisAssembly.VersionExtended} ({(Environment.Is64BitProcess ? "64 Bit" : "32 Bit")}, Id:{proc.Id})");
            info.AppendLine($"Started on: {proc.StartTime} ({now.Subtract(proc.StartTime).TotalHours:f1} hours)");
            info.AppendLine($"Processor time used: {proc.TotalProcessorTime.TotalHours:f1} hours");
            info.AppendLine($"System uptime: {TimeSpan.FromMilliseconds(Environment.TickCount64).TotalHours:f1} hours");
            info.AppendLine($"Working set: {Environment.WorkingSet/1024000:N0} MBytes");
            info.AppendLine($"Paged memsize: {proc.PagedMemorySize64/1024000:N0} MBytes");
            info.AppendLine($"Virt. memsize: {proc.VirtualMemorySize64 / 1024000:N0} MBytes");
            info.AppendLine($"Log Dir: {logDir}");

            foreach (var (key, value) in extraInfo)
            {
                // Each extra item is preceded by an empty line.
                info.AppendLine($"{Environment.NewLine}{key}: {value}");
            }

            info.AppendLine();
            info.AppendLine($"Loaded Assemblies:");
            info.AppendLine($"------------------");
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().OrderBy(x => x.FullName))
            {
                info.AppendLine($"{asm.FullName}");
            }

            // The zip goes in the log directory, named after the process plus the current time to
            // the second. Update mode creates the file if it does not exist.
            var zipName = proc.ProcessName + "_" + now.ToString("dd_MM_yy_HH_mm_ss") + ".zip";
            var zipPath = Path.Combine(logDir, zipName);
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Update);

            var infoEntry = zip.CreateEntry(proc.ProcessName + "Info.txt", CompressionLevel.Optimal);
            var buffer = Encoding.UTF8.GetBytes(info.ToString());
            using (var infoStream = infoEntry.Open()) infoStream.Write(buffer, 0, buffer.Length);

            var allFiles = Directory.GetFiles(logDir, "*.lite").Select(x => new FileInfo(x)).ToList();
            // All .lite files are included whatever their age. .log files are filtered by age,
            // newest first. With maxAgeInDays 7, a file written 6.5 days ago is kept and one
            // written 8 days ago is skipped. The zip itself matches neither pattern.
            allFiles.AddRange(Directory.GetFiles(logDir, "*.log").Select(x => new FileInfo(x)).Where(x => maxAgeInDays == 0 || now.Subtract(x.LastWriteTime).TotalDays <= maxAgeInDays).OrderByDescending(x => x.LastWriteTime));
            // One buffer is reused to copy every file into the archive.
            var fileBuffer = new byte[1000 * 1024];
            foreach (var file in allFiles)
            {
                var filePath = file.FullName;
                var zipEntry = zip.CreateEntry(Path.GetFileName(filePath), CompressionLevel.Optimal);
                zipEntry.LastWriteTime = File.GetLastWriteTime(filePath);
                using var zipStream = zipEntry.Open();
                // FileShare.ReadWrite lets this read the log file the sink still holds open for
                // writing.
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int bytesRead;
                while ((bytesRead = fileStream.Read(fileBuffer)) > 0)
                {
                    zipStream.Write(fileBuffer, 0, bytesRead);
                }

            }

            return zipPath;
        });
    }
}
