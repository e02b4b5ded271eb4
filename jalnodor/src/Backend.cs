/*
 * Configures the ASP.NET Core host that the app window displays. ConfigureServices registers the
 * window and then the rest of the services; Configure points the WebView2 at the server's first
 * address once the control is ready, then maps the controllers. Most services are singletons. An
 * implementation with several interfaces is registered once under its own type and exposed under
 * each interface, so all of them share one instance. The gRPC clients of the DCS share one
 * channel, whose address comes from configuration or falls back to localhost. The data-pack
 * repository is seeded from the packs embedded in the program the first time it is resolved.
 */
using Grpc.Core;
using Grpc.Net.Client;
using jalnodor.Controllers;
using jalnodor.Core;
using jalnodor.Core.Data;
using jalnodor.Core.Data.BulkUpdate;
using jalnodor.Core.Data.ConfigurationBackup;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Ecu.EcuFirmwareUpdate;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.HandheldFlasher;
using jalnodor.Core.License;
using jalnodor.Core.Sensor;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.UpdateChecker;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using jalnodor.Events;
using jalnodor.License;
using LiteDB;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace jalnodor;

/// <summary>
/// The web side of 1System, which App starts with the window it serves: the services the
/// controllers take, MVC and the routes. The window shows the backend once its WebView2 is ready.
/// </summary>
public class Backend(MainWindow mainWindow)
{
    /// <summary>
    /// Used whenever configuration has no DcsAddress value.
    /// </summary>
    private const string DefaultDcsAddress = "http://localhost:10002";

    public void ConfigureServices(IServiceCollection services)
    {
        // Registered here rather than in AddServices, so that a host without a window can still
        // call AddServices.
        services.AddSingleton(mainWindow);
        AddServices(services);
    }

    public void Configure(IApplicationBuilder app)
    {
        // The ! assumes the server offers the addresses feature.
        var addresses = app.ServerFeatures.Get<IServerAddressesFeature>()!.Addresses;
        // Navigation waits for WebView2 to finish initialising. First is evaluated when the event
        // fires, and only the first address is shown when the server listens on several.
        mainWindow.webView.CoreWebView2InitializationCompleted += (_, _) => mainWindow.webView.Source = new Uri(addresses.First());
        UseRoutes(app);
    }

    /// <summary>
    /// Every service but the window, which a host without it (the tests') takes alike. Shared
    /// state is held once; the DCS is reached over one channel to its address (setting DcsAddress).
    /// </summary>
    public static void AddServices(IServiceCollection services)
    {
        // Resolves TService to the singleton registered as TImplementation, so ISensorMonitor and
        // ILastReadingRetriever get the same SensorStateMonitor. TImplementation needs its own
        // registration; DataPackRepositoryLite gets one from the factory below.
        void Also<TService, TImplementation>() where TService : class where TImplementation : TService =>
            services.AddSingleton<TService>(sp => sp.GetRequiredService<TImplementation>());

        services.AddControllers();
        services.AddHttpClient();
        // Each options class is bound to the configuration section of the same name.
        services.AddOptions<VersionCheckOptions>().BindConfiguration(nameof(VersionCheckOptions));
        services.AddOptions<EcuFileOptions>().BindConfiguration(nameof(EcuFileOptions));
        services.AddOptions<FlasherOptions>().BindConfiguration(nameof(FlasherOptions));

        services.AddSingleton<FingerprintTools>();
        Also<IFingerprintTools, FingerprintTools>();
        services.AddSingleton<LicenseCheck>();
        services.AddSingleton<IMetadataStorage, MetadataStorageLite>();
        // The factory runs on first resolve, so the database is opened and seeded then, not at
        // startup.
        services.AddSingleton(_ => SeededDataPacks());
        Also<IDataPackRepositoryLite, DataPackRepositoryLite>();
        Also<ISensorFirmwareDataPackRepository, DataPackRepositoryLite>();
        Also<IEcuFirmwareDataPackRepository, DataPackRepositoryLite>();
        services.AddSingleton<ProjectsController.ProjectControllerState>();
        services.AddSingleton<ProjectRepository>();
        services.AddSingleton<BulkUpdateRepository>();
        services.AddSingleton<ConfigurationBackupRepository>();
        services.AddSingleton<ClaimsRepository>();
        // Open generic: one SetDiffer singleton is made for each pair of type arguments.
        services.AddSingleton(typeof(SetDiffer<,>));
        services.AddSingleton<SensorUpdateObservable>();
        services.AddSingleton<SensorBulkUpdateObservable>();
        services.AddSingleton<HandheldUpdateProgressObservable>();
        services.AddSingleton<Flasher>();

        // One channel for the whole process; the address is read once, when the channel is first
        // resolved.
        services.AddSingleton<ChannelBase>(sp => GrpcChannel.ForAddress(DcsAddress(sp)));
        services.AddSingleton<BluetoothAdvertisementService.BluetoothAdvertisementServiceClient>();
        services.AddSingleton<InfoService.InfoServiceClient>();
        services.AddSingleton<CanConfigurationService.CanConfigurationServiceClient>();
        services.AddSingleton<CanUsbAdapterStateService.CanUsbAdapterStateServiceClient>();
        services.AddSingleton<CanSignalService.CanSignalServiceClient>();
        services.AddSingleton<EcuCharacteristicService.EcuCharacteristicServiceClient>();
        services.AddSingleton<EcuFileUploadService.EcuFileUploadServiceClient>();
        services.AddSingleton<EcuUpdateService.EcuUpdateServiceClient>();
        services.AddSingleton<BluetoothCharacteristicService.BluetoothCharacteristicServiceClient>();
        services.AddSingleton<BlueGeckoOtaUpdateService.BlueGeckoOtaUpdateServiceClient>();
        services.AddSingleton<IDcsServiceProvider, DcsServiceProvider>();

        // Built by hand because it also takes the DCS address string, which the container cannot
        // supply.
        services.AddSingleton(sp => new SensorAdvertisementClientFacade(
            sp.GetRequiredService<BluetoothAdvertisementService.BluetoothAdvertisementServiceClient>(),
            sp.GetRequiredService<InfoService.InfoServiceClient>(), sp.GetRequiredService<IMetadataStorage>(), DcsAddress(sp)));
        services.AddSingleton<SensorStateMonitor>();
        Also<ISensorMonitor, SensorStateMonitor>();
        Also<ILastReadingRetriever, SensorStateMonitor>();
        services.AddSingleton<ClaimingService>();
        services.AddSingleton<IBluetoothClientWrapper, BluetoothClientWrapper>();
        services.AddSingleton<SensorConfigProvider>();
        Also<ISensorConfigurationSyncMonitor, SensorConfigProvider>();
        // ActivatorUtilities fills the constructor from the container; asking the container for
        // BlueGeckoOtaUpdate here would re-enter this same factory.
        services.AddSingleton(sp =>
        {
            // The updates' progress reaches the event stream through the observables it reads.
            var update = ActivatorUtilities.CreateInstance<BlueGeckoOtaUpdate>(sp);
            update.SingleUpdateProgress.Subscribe(sp.GetRequiredService<SensorUpdateObservable>().ProgressInfoSubject);
            update.BulkUpdateProgress.Subscribe(sp.GetRequiredService<SensorBulkUpdateObservable>().ProgressInfoSubject);
            return update;
        });
        services.AddSingleton<EcuClientFacade>();
        services.AddSingleton<IEcuMonitor, EcuMonitor>();
        services.AddSingleton<EcuCharacteristicProvider>();
        Also<IEcuCharacteristicProvider, EcuCharacteristicProvider>();
        services.AddSingleton<EcuConfigProvider>();
        Also<IEcuConfigProvider, EcuConfigProvider>();
        Also<IEcuConfigurationSyncMonitor, EcuConfigProvider>();
        services.AddSingleton<IEcuOverXcpUpdate, EcuOverXcpUpdate>();
    }

    public static void UseRoutes(IApplicationBuilder app)
    {
        // UseRouting must come before UseEndpoints, because the endpoints rely on the route that
        // routing has matched.
        app.UseRouting();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }

    /// <summary>
    /// A missing key yields null, which falls back to the default address.
    /// </summary>
    private static string DcsAddress(IServiceProvider services) =>
        services.GetRequiredService<IConfiguration>()["DcsAddress"] ?? DefaultDcsAddress;

    /// <summary>
    /// The data packs kept under ProgramData, with the shipped ones imported where they are newer;
    /// imported custom packs stay.
    /// </summary>
    private static DataPackRepositoryLite SeededDataPacks()
    {
        // The file under ProgramData is created by LiteDB if it does not exist yet.
        var repository = new DataPackRepositoryLite(new LiteDatabase(System.IO.Path.Combine(ApplicationPaths.ProgramData, "DataPacks.lite")));
        // The embedded database is wrapped in a repository of its own, and with force false the
        // import is limited to packs newer than those already stored.
        repository.ImportDataPackWithoutCheckpoint(new DataPackRepositoryLite(EmbeddedDataPacks.GetEmbeddedDataPacksDatabase()),
            force: false, setCustomFlag: false);
        return repository;
    }
}
