/// <summary>
/// The version of this library, as logged in the diagnostics package.
/// </summary>
internal class ThisAssembly
{
    public static string Version { get; } = "1.13.1";

    public static string VersionExtended { get; } = "Version+98761493";
}
