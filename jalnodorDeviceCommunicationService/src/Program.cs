/*
 * Boots the device communication service as an ASP.NET Core gRPC host that can also run as a
 * Windows service. Main layers the configuration, builds the Serilog logger and registers
 * singletons: a CanListener feeds a DbcListener, which feeds CanSignalService, while one
 * BluetoothCommunicationFacade and one EcuFileUploadService are shared by the services built on
 * them. After Build, every service is resolved once so factory-made instances exist at startup,
 * and each is then mapped as a gRPC endpoint. The host runs until it stops by itself or a named OS
 * event asks it to stop.
 */
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth;
using jalnodor.DeviceCommunicationService.Can;
using jalnodor.DeviceCommunicationService.Info;
using jalnodor.DeviceCommunicationService.Xcp;
using caldatix.Common.IO.Bluetooth.Windows;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Serilog;

class Program
{
    static async Task<int> Main(string[] args)
    {
        // A Windows service starts with the system directory as its working directory, so the
        // content root is pinned to the executable's folder there; otherwise default keeps the
        // builder's usual root.
        var webApplicationOptions = new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : default
        };

        var builder = WebApplication.CreateBuilder(webApplicationOptions);
        var services = builder.Services;

        var configuration = builder.Configuration;
        // Added after the builder's default sources, so these override them; the prefix is
        // stripped, e.g. jalnodorDCS_Kestrel__Endpoints__Http__Url becomes
        // Kestrel:Endpoints:Http:Url.
        configuration.AddEnvironmentVariables(prefix: "jalnodorDCS_");

        // Built after the environment variables are added, so the configuration it is given
        // already includes their overrides.
        Log.Logger = Logging.MakeDefaultLogger(configuration, "DeviceCommunicationService.log");

        builder.WebHost.ConfigureKestrel(options =>
        {
            options.ConfigureEndpointDefaults(listenOptions =>
                {
                    // Every endpoint speaks only HTTP/2, which gRPC needs; a plain HTTP/1.1 client
                    // cannot talk to this server.
                    listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
                });
        });

        var hostBuilder = builder.Host;
        // With no logger passed, UseSerilog routes the host's logging through the static
        // Log.Logger set above.
        hostBuilder.UseSerilog();

        Log.Information("Starting DCS version {Version}", ThisAssembly.VersionExtended);

        // The fixed localhost address applies only when no Kestrel section exists, so setting for
        // example jalnodorDCS_Kestrel__Endpoints__Http__Url replaces it.
        if (!configuration.GetSection("Kestrel").Exists())
        {
            builder.WebHost.UseUrls("http://localhost:10002");
        }

        services.AddGrpc();

        services.AddSingleton<CanListener>();
        // When a type is registered more than once, resolving it returns the last registration, so
        // this factory supplies the CanListener; it disposes the listener as soon as the
        // application starts stopping.
        services.AddSingleton<CanListener>(provider =>
        {
            var listener = new CanListener();

            var lifetime = provider.GetService<IHostApplicationLifetime>();
            // If no lifetime service can be resolved, the listener is still returned but no
            // disposal is hooked up.
            if (lifetime != null)
            {
                lifetime.ApplicationStopping.Register(() =>
                {
                    listener.Dispose();
                });
            }

            return listener;
        });
        services.AddSingleton<DbcListener>(provider =>
        {
            var can = provider.GetService<CanListener>()!;

            // Uses the one CanListener singleton, so the DBC decoding reads the same frame source
            // as every other CAN consumer.
            return new DbcListener(can.Frames);
        });
        services.AddSingleton<CanSignalService>(provider =>
        {
            var dbcListener = provider.GetService<DbcListener>()!;

            return new CanSignalService(dbcListener);
        });

        services.AddOptions();
        // This binding serves consumers of IOptions<BluetoothOptions>; the facade below does not
        // use it, since it is built before the container exists.
        services.AddOptions<BluetoothOptions>().BindConfiguration("BluetoothOptions");

        var defaultOptions = new BluetoothOptions(5, -127, -127, 0, 60, 2237, false);

        BluetoothOptions btOptions;
        try
        {
            // Get returns null when the section is missing, and binding can throw on malformed
            // values; both cases fall back to the positional defaults above.
            btOptions = configuration.GetSection("BluetoothOptions").Get<BluetoothOptions>() ?? defaultOptions;
        }
        catch
        {
            btOptions = defaultOptions;
        }

        // These objects are created here and registered as ready instances, so all of them share
        // this one facade, and the container does not dispose them.
        var btCommunicationFacade = new BluetoothCommunicationFacade(btOptions);
        services.AddSingleton(btCommunicationFacade);

        var bluetoothAdvertisementService = new BluetoothAdvertisementService(btCommunicationFacade);
        services.AddSingleton(bluetoothAdvertisementService);

        var bluetoothCharacteristicService = new BluetoothCharacteristicService(btCommunicationFacade);
        services.AddSingleton(bluetoothCharacteristicService);

        // The same upload instance is handed to both ECU services and is also mapped as its own
        // gRPC endpoint.
        var ecuFileUploadService = new EcuFileUploadService();
        services.AddSingleton(ecuFileUploadService);

        // Register ECU services with CanListener
        services.AddSingleton<EcuCharacteristicService>(provider =>
        {
            var can = provider.GetService<CanListener>()!;
            var dbc = provider.GetService<DbcListener>()!;
            return new EcuCharacteristicService(can, dbc, ecuFileUploadService);
        });
        services.AddSingleton<EcuUpdateService>(provider =>
        {
            var can = provider.GetService<CanListener>()!;
            return new EcuUpdateService(can, ecuFileUploadService);
        });

        var blueGeckoOtaUpdateService = new BlueGeckoOtaUpdateService(btCommunicationFacade);
        services.AddSingleton(blueGeckoOtaUpdateService);

        services.AddSingleton<CanUsbAdapterStateService>(provider =>
        {
            var can = provider.GetService<CanListener>()!;

            return new CanUsbAdapterStateService(can);
        });
        services.AddSingleton<CanConfigurationService>(provider =>
        {
            var can = provider.GetService<CanListener>()!;

            return new CanConfigurationService(can);
        });

        var infoService = new InfoService(btCommunicationFacade);
        services.AddSingleton(infoService);

        // Started and stopped together with the host.
        services.AddHostedService<WSvcWorker>();

        hostBuilder.UseWindowsService(config =>
        {
            // Only takes effect when the process runs as a Windows service; from a console the
            // normal console lifetime stays.
            config.ServiceName = @"jalnodor.dcs";
        });

        hostBuilder.UseWindowsService();

        var app = builder.Build();

        // Return values are discarded; resolving forces the factory-registered singletons, such as
        // CanListener and its stopping hook, to be built now rather than on the first gRPC call.
        var serviceProvider = app.Services;
        serviceProvider.GetService<InfoService>();
        serviceProvider.GetService<BluetoothAdvertisementService>();
        serviceProvider.GetService<BluetoothCharacteristicService>();
        serviceProvider.GetService<CanSignalService>();
        serviceProvider.GetService<EcuFileUploadService>();
        serviceProvider.GetService<EcuCharacteristicService>();
        serviceProvider.GetService<EcuUpdateService>();
        serviceProvider.GetService<BlueGeckoOtaUpdateService>();
        serviceProvider.GetService<CanUsbAdapterStateService>();
        serviceProvider.GetService<CanConfigurationService>();

        app.UseRouting();
        // Since each type is registered as a singleton, gRPC uses that one instance for every call
        // instead of creating one per request.
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapGrpcService<BluetoothAdvertisementService>();
            endpoints.MapGrpcService<BluetoothCharacteristicService>();
            endpoints.MapGrpcService<CanSignalService>();
            endpoints.MapGrpcService<EcuFileUploadService>();
            endpoints.MapGrpcService<EcuCharacteristicService>();
            endpoints.MapGrpcService<EcuUpdateService>();
            endpoints.MapGrpcService<BlueGeckoOtaUpdateService>();
            endpoints.MapGrpcService<CanConfigurationService>();
            endpoints.MapGrpcService<CanUsbAdapterStateService>();
            endpoints.MapGrpcService<InfoService>();
        });

        try
        {
            SetupShutdownNotificationListener(() =>
            {
                // Not awaited; the zero timeout cancels the stop token at once, cutting graceful
                // shutdown short, and RunAsync below then returns normally with exit code 0.
                app.StopAsync(TimeSpan.FromSeconds(0));
            });
            BetterScanner.StartScanner(0, 120, 120);
            await app.RunAsync();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Host terminated unexpectedly");
            // Exit code 1 marks a host that failed with an exception; the finally block flushes
            // the log in both cases.
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    internal static void SetupShutdownNotificationListener(Action shutdownTrigger)
    {
        // A named event is shared across the whole OS, so any process that opens this name and
        // signals it triggers shutdown; an existing event with this name is opened rather than
        // created.
        var shutdownEventName = "caldatix.1System.Shutdown";
        var shutdownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, shutdownEventName);
        // A timeout of -1 waits forever, so timedOut is never true; with executeOnlyOnce false the
        // callback runs again on each further signal.
        ThreadPool.RegisterWaitForSingleObject(shutdownEvent, (state, timedOut) => shutdownTrigger.Invoke(), default, -1, false);
    }
}
