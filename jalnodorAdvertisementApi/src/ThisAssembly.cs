/// <summary>
/// The version of this program, as /Info reports it.
/// </summary>
internal class ThisAssembly
{
    public static string Version { get; } = "1.13.1";
}
