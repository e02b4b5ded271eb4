/*
 * Checks the default logger's file and level, chunking of sequences, and conversion between MAC
 * addresses and integers.
 */
using System.Net.NetworkInformation;
using jalnodor.Core.Utilities;
using Microsoft.Extensions.Configuration;

namespace jalnodor.Core.Utilities.Tests;

public class LoggingAndHelpersTests
{
    [Fact]
    public void DefaultLoggerWritesItsFileUnderProgramDataAtTheConfiguredLevel()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Serilog:MinimumLevel"] = "warning" })
            .Build();
        // A unique name, so files from earlier runs cannot match the search below.
        var name = $"utilities-test-{Guid.NewGuid():N}.log";

        // Disposing the logger flushes and closes the file before it is read.
        using (var logger = Logging.MakeDefaultLogger(configuration, name))
        {
            logger.Information("not written");
            logger.Warning("written {Value}", 42);
        }

        // The search allows a suffix after the name, so the file found need not be named exactly.
        var file = Assert.Single(Directory.GetFiles(ApplicationPaths.ProgramData, Path.GetFileNameWithoutExtension(name) + "*"));
        var text = File.ReadAllText(file);
        Assert.Contains("written 42", text);
        Assert.DoesNotContain("not written", text);
        Assert.Equal(Serilog.Events.LogEventLevel.Warning, Logging.DefaultLoggingLevel);
        File.Delete(file);
    }

    [Fact]
    public void ChunksKeepOrderAndTheLastIsShorter()
    {
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, Enumerable.Range(1, 5).ChunkBySize(2).Select(c => c.ToArray()));
        // ToList makes sure the sequence is enumerated, so the test does not depend on whether the
        // size check runs at the call or during enumeration.
        Assert.Throws<ArgumentException>(() => Enumerable.Range(1, 5).ChunkBySize(0).ToList());
    }

    [Fact]
    public void MacAddressesRoundTripThroughIntegers()
    {
        var address = PhysicalAddress.Parse("AA-BB-CC-DD-EE-FF");

        Assert.Equal(0xAABB_CCDD_EEFFUL, MacConverter.ToUInt64Address(address));
        // Only the low six bytes are kept, and the 0x1234 above them is dropped.
        Assert.Equal(address, MacConverter.ToPhysicalAddress(0x1234_AABB_CCDD_EEFFUL));
        // An address of three bytes converts to 0.
        Assert.Equal(0UL, MacConverter.ToUInt64Address(PhysicalAddress.Parse("AA-BB-CC")));
    }
}
