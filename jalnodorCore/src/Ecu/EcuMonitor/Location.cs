using jalnodor.Core.Utilities;

namespace jalnodor.Core.Ecu.EcuMonitor;

/// <summary>
/// A wheel position of an ECU. Index is the DCS's number for it (0 to 3, FL, FR, RL, RR).
/// </summary>
public sealed record Location
{
    public static readonly Location FL = new(0, "FL");
    public static readonly Location FR = new(1, "FR");
    public static readonly Location RL = new(2, "RL");
    public static readonly Location RR = new(3, "RR");

    internal static readonly Location[] All = [FL, FR, RL, RR];

    private Location(int index, string asString)
    {
        Index = index;
        AsString = asString;
    }

    public int Index { get; }

    public string AsString { get; }

    public static Result<Location, string> FromString(string location) =>
        All.FirstOrDefault(x => x.AsString == location) is { } found
            ? found
            : Result<Location, string>.Error($"Unknown location: {location}");

    internal static Location? FromIndex(int index) => index is >= 0 and < 4 ? All[index] : null;
}
