/// <summary>
/// The version of this library, as logged in the diagnostics package.
/// </summary>
internal class ThisAssembly
{
    public static string VersionExtended { get; } = "1.13.1+98761493";
}
