using System.Net.NetworkInformation;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.Utilities;
using LiteDB;

namespace jalnodor.Core.Data;

/// <summary>
/// The application's LiteDB files under ApplicationPaths.ProgramData, with one mapper that stores a
/// Bluetooth address as its text and a wheel location as FL, FR, RL or RR.
/// </summary>
internal static class LiteDatabases
{
    public static readonly BsonMapper Mapper = MakeMapper();

    public static LiteDatabase Open(string fileName) =>
        new($"Filename={Path.Combine(ApplicationPaths.ProgramData, fileName)};Connection=shared", Mapper);

    private static BsonMapper MakeMapper()
    {
        var mapper = new BsonMapper();
        mapper.RegisterType<PhysicalAddress>(address => address.ToString(), bson => PhysicalAddress.Parse(bson.AsString));
        mapper.RegisterType<Location>(location => location.AsString, bson => Location.FromString(bson.AsString).Force());
        return mapper;
    }
}
