/*
 * Parses argument lists into a Settings object through four definitions. It checks defaults and
 * flags, and the error texts for missing, conditionally required and unknown arguments.
 */
using jalnodor.Core.Utilities.CommandLineHelpers;

namespace jalnodor.Core.Utilities.Tests;

public class CommandLineTests
{
    private class Settings
    {
        public string? Mode { get; set; }
        public string? Port { get; set; }
        public string? Device { get; set; }
        public bool? Verbose { get; set; }
    }

    private static (Result<Unit, List<string>> result, Settings settings) Parse(params string[] args)
    {
        // Map binds each definition to the property its lambda selects, and this mode object is
        // reused below as the condition for --device.
        var mode = new ArgumentDefinition("--mode", IsRequired: true).Map<Settings>(s => s.Mode!);
        // --device becomes required when --mode has the value CAN, and --port falls back to 10002
        // when absent.
        var definitions = new[]
        {
            mode,
            new ArgumentDefinition("--port", DefaultValue: "10002").Map<Settings>(s => s.Port!),
            new ArgumentDefinition("--device", RequiredIf: mode, RequiredIfValue: "CAN").Map<Settings>(s => s.Device!),
            new FlagArgumentDefinition("--verbose").Map<Settings>(s => s.Verbose),
        };
        var settings = new Settings();
        return (CommandLineArguments.Parse(definitions, args, settings), settings);
    }

    [Fact]
    public void FlagsAnywhereAndPairsFillTheSettingsWithDefaults()
    {
        var (result, settings) = Parse("--mode", "ble", "--verbose");

        Assert.True(result.IsSuccess);
        Assert.Equal(("ble", "10002", true), (settings.Mode, settings.Port, settings.Verbose));
    }

    /// <summary>
    /// The second row passes lowercase can and still expects --device to be required, so the
    /// condition is expected to match regardless of case.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--port", "1" }, "Argument --mode was not set")]
    [InlineData(new[] { "--mode", "can" }, "Argument --device was not set")]
    [InlineData(new[] { "--mode", "ble", "--colour", "red" }, "--colour is not a supported argument.")]
    public void MissingRequiredAndUnknownArgumentsAreReported(string[] args, string error)
    {
        Assert.Equal(new[] { error }, Parse(args).result.ForceError());
    }
}
