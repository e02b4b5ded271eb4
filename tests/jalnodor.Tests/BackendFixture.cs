/*
 * Runs the backend in process for the integration tests. It starts the DCS double and an update
 * server on a free local port. It lays out a temp folder with firmware and tool subfolders and an
 * empty DBC file, then builds a test-server host whose configuration points at all of them. After
 * start-up the double's data and sensor packs are imported into the backend's repository, and
 * disposal stops the host and servers and then deletes the folder.
 */
using System.Reactive.Linq;
using System.Reflection;
using jalnodor.Core.FirmwareDataPack;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Tests.Ecu;
using jalnodor.Core.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace jalnodor.Tests;

/// <summary>
/// 1System's backend in process, with the services Backend registers, without the window: over the
/// DCS test double, whose data packs are imported as a user imports packs, and the update server's
/// stand-in, with the handheld tool as a folder.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public const ulong Sensor = 0xA1B2C3D4E5F6;
    internal FakeDcs Dcs { get; private set; } = null!;
    public IHost Host { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    private WebApplication UpdateServer = null!;

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        Dcs = await FakeDcs.Start();
        // Port 0 lets the system choose a free port; the real address is read from the server's
        // address feature once it has started.
        UpdateServer = UpdateServerStandIn.UpdateServer.Create(["--urls", "http://127.0.0.1:0", "--LatestVersion", "99.1"]);
        await UpdateServer.StartAsync();
        var updateServer = UpdateServer.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Directory.CreateDirectory(Path.Combine(Folder, "firmware"));
        Directory.CreateDirectory(Path.Combine(Folder, "tool"));
        File.WriteAllText(Path.Combine(Folder, "ecu.dbc"), "");

        Host = await new HostBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["DcsAddress"] = Dcs.Address,
                ["VersionCheckOptions:Url"] = updateServer,
                ["FlasherOptions:FirmwareFolder"] = Path.Combine(Folder, "firmware"),
                ["FlasherOptions:ToolRoots:0"] = Path.Combine(Folder, "tool"),
                ["EcuFileOptions:DbcFile"] = Path.Combine(Folder, "ecu.dbc")
            }))
            .ConfigureLogging(l => l.ClearProviders())
            .ConfigureWebHost(web => web.UseTestServer()
                .ConfigureServices(services =>
                {
                    Backend.AddServices(services);
                    // Controllers are found through LoadableTypes, because the backend assembly
                    // holds types that do not load here.
                    services.AddMvcCore().ConfigureApplicationPartManager(m => m.ApplicationParts.Add(new LoadableTypes(typeof(Backend).Assembly)));
                })
                .Configure(app => Backend.UseRoutes(app)))
            .StartAsync();
        Client = Host.GetTestClient();
        var packs = Get<DataPackRepositoryLite>();
        // The repository is resolved from the started host, so the imports must follow StartAsync.
        packs.ImportDataPackWithoutCheckpoint((DataPackRepositoryLite)Dcs.DataPacks, force: true, setCustomFlag: true);
        packs.ImportDataPackWithoutCheckpoint((DataPackRepositoryLite)Dcs.SensorPacks, force: true, setCustomFlag: true);
    }

    /// <summary>
    /// The sensor advertises now, with the Standard variant's characteristics.
    /// </summary>
    public async Task SensorSeen(int rssi = -50)
    {
        Dcs.AddSensor(Sensor);
        await Dcs.Advertise(Sensor, DateTimeOffset.Now, rssi);
        var mac = MacConverter.ToPhysicalAddress(Sensor);
        // Waits until the monitor's readings hold this MAC with the given RSSI, so a call with a
        // new RSSI waits for a fresh reading; after ten seconds it fails with a timeout.
        await Get<SensorStateMonitor>().Readings.FirstAsync(r => r.Any(x => x.Address.Equals(mac) && x.SignalStrength?.Rssi == rssi))
            .Timeout(TimeSpan.FromSeconds(10));
    }

    public async Task DisposeAsync()
    {
        // The host goes before the servers it talks to, and the folder is removed last, with all
        // its contents.
        Host.Dispose();
        await UpdateServer.DisposeAsync();
        await Dcs.DisposeAsync();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// The controllers of 1System's assembly: the types that load without WPF, which App and
    /// MainWindow do not.
    /// </summary>
    private sealed class LoadableTypes(Assembly assembly) : ApplicationPart, IApplicationPartTypeProvider
    {
        public override string Name => assembly.GetName().Name!;

        public IEnumerable<TypeInfo> Types
        {
            get
            {
                try
                {
                    return assembly.DefinedTypes;
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Types that failed to load are null in e.Types; OfType drops them and keeps
                    // the ones that loaded.
                    return e.Types.OfType<Type>().Select(t => t.GetTypeInfo());
                }
            }
        }
    }
}

/// <summary>
/// xUnit gives every class in this collection one shared BackendFixture and runs them one after
/// another, so fixture state a test changes is seen by later tests.
/// </summary>
[CollectionDefinition(nameof(BackendFixture))]
public class BackendCollection : ICollectionFixture<BackendFixture>;
