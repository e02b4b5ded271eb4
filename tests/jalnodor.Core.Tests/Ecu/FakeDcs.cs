/*
 * Runs an in-process ASP.NET Core gRPC server on loopback that the tests' real generated clients
 * talk to. Every service reads and changes the public fields of one FakeDcs. Start registers that
 * instance as a singleton, so each service receives it through its primary constructor. Tests set
 * fields before or between calls and inspect Files, Writes and Uploads afterwards. Upload tokens
 * map to the location recovered from the A2L contents, and that is how reads, writes and flashes
 * find their ECU.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using jalnodor.Core.Data;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.FirmwareDataPack;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using LiteDB;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MsOptions = Microsoft.Extensions.Options.Options;
using XcpErrorType = jalnodor.DeviceCommunicationService.Xcp.Interface.ErrorType;

namespace jalnodor.Core.Tests.Ecu;

/// <summary>
/// A test double of the DCS's CAN, XCP and file services, served over gRPC on a loopback port. It
/// answers from what a test sets: the discovery's result and the ECUs found, each ECU's
/// characteristics (told apart by the A2L file the read names), an XCP error, the flash progress.
/// The data pack holds the profile below at version 1.0, with "A2L FL" and so on as A2L files.
/// </summary>
internal sealed partial class FakeDcs : IAsyncDisposable
{
    /// <summary>
    /// There are five characteristics, and series_id is the variant classifier. The Standard and
    /// Sport variants differ only in series_id (1 against 2) and mode (Off against On).
    /// </summary>
    public const string Profile = """
        {"major_version": "1", "minor_version": "0", "characteristics": [
          {"symbol": "config.license.manu_id", "category": "Security", "title": "M", "description": "d", "readable": true, "writeable": true, "access": "CORE", "type": {"NUMBER": {"unit": "", "min": 0, "max": 100}}},
          {"symbol": "config.license.series_id", "category": "Security", "title": "S", "description": "d", "readable": true, "writeable": true, "access": "CORE", "is_variant_classifier": true, "type": {"NUMBER": {"unit": "", "min": 0, "max": 100}}},
          {"symbol": "config.license.team_id", "category": "Security", "title": "T", "description": "d", "readable": true, "writeable": true, "access": "CORE", "type": {"NUMBER": {"unit": "", "min": 0, "max": 100}}},
          {"symbol": "config.mode", "category": "General", "title": "Mode", "description": "d", "readable": true, "writeable": true, "access": "CORE", "type": {"ENUM": {"elements": [{"name": "Off", "value": 0}, {"name": "On", "value": 1}]}}},
          {"symbol": "info.serial", "category": "General", "title": "Serial", "description": "d", "readable": true, "writeable": false, "access": "CORE", "type": {"TEXT": {}}}
        ], "variants": [
          {"title": "Standard", "defaults": [{"symbol": "config.license.manu_id", "NUMBER": 1}, {"symbol": "config.license.series_id", "NUMBER": 1},
            {"symbol": "config.license.team_id", "NUMBER": 1}, {"symbol": "config.mode", "ENUM": "Off"}, {"symbol": "info.serial", "TEXT": ""}]},
          {"title": "Sport", "defaults": [{"symbol": "config.license.manu_id", "NUMBER": 1}, {"symbol": "config.license.series_id", "NUMBER": 2},
            {"symbol": "config.license.team_id", "NUMBER": 1}, {"symbol": "config.mode", "ENUM": "On"}, {"symbol": "info.serial", "TEXT": ""}]}
        ]}
        """;

    private WebApplication App = null!;
    private GrpcChannel Channel = null!;

    public string Address { get; private set; } = "";

    /// <summary>
    /// Location 0 at 1.0 build 7; the monitor tests read this ECU as FL.
    /// </summary>
    public readonly List<DiscoverResponse.Types.ECUResult> Ecus = [new() { Location = 0, Major = 1, Minor = 0, Build = 7 }];
    /// <summary>
    /// Values are keyed by the location string that Files maps a token to. Only FL exists by
    /// default, with the Standard variant's defaults, so a read for another location fails the call
    /// unless a test adds it.
    /// </summary>
    public readonly Dictionary<string, List<Characteristic>> Values = new() { ["FL"] = Ecu(1, 1, 1, 0, "S-1") };
    /// <summary>
    /// Maps each upload token to the location taken from an A2L file, or to "seed&amp;key" for any
    /// other file type. Access is locked because gRPC calls may run concurrently.
    /// </summary>
    public readonly Dictionary<string, string> Files = new();
    /// <summary>
    /// Every write request is recorded, including ones answered with WriteError.
    /// </summary>
    public readonly List<(string Location, WriteCharacteristicsRequest Request)> Writes = [];
    public readonly List<UpdateProgress> FlashAnswers = [];
    /// <summary>
    /// Items written before anyone subscribes wait in these unbounded channels. Each item is
    /// delivered to only one reader.
    /// </summary>
    public readonly Channel<CanUsbAdapterState.Types.UsbState> AdapterStates = System.Threading.Channels.Channel.CreateUnbounded<CanUsbAdapterState.Types.UsbState>();
    public readonly Channel<SignalUpdate> Signals = System.Threading.Channels.Channel.CreateUnbounded<SignalUpdate>();
    public SetConfigurationResponse.Types.Result ConfigurationResult = SetConfigurationResponse.Types.Result.Success;
    public DiscoverResponse.Types.DiscoverResult DiscoverResult = DiscoverResponse.Types.DiscoverResult.Success;
    /// <summary>
    /// Null means the call succeeds; a value makes the read or write answer with that XCP error.
    /// </summary>
    public XcpErrorType? ReadError, WriteError;
    /// <summary>
    /// Counts every upload and is never lowered by DeleteFile.
    /// </summary>
    public int Uploads;

    public IEcuFirmwareDataPackRepository DataPacks { get; } = MakeDataPacks();
    public MemoryMetadata Metadata { get; } = new();

    /// <summary>
    /// Builds a characteristic list in the Profile's symbol order, with the serial as read-only
    /// ASCII; Ecu(1, 1, 1, 0, ...) matches the Standard variant.
    /// </summary>
    public static List<Characteristic> Ecu(double manu, double series, double team, double mode, string serial) =>
    [
        new() { Name = "config.license.manu_id", Number = manu }, new() { Name = "config.license.series_id", Number = series },
        new() { Name = "config.license.team_id", Number = team }, new() { Name = "config.mode", Number = mode },
        new() { Name = "info.serial", Ascii = serial, Readonly = true }
    ];

    /// <summary>
    /// Port 0 lets the system pick a free port, and the bound address is read from
    /// IServerAddressesFeature only after StartAsync. HTTP/2 alone is enabled because gRPC needs it
    /// and plain loopback http cannot negotiate it.
    /// </summary>
    public static async Task<FakeDcs> Start(int port = 0)
    {
        var dcs = new FakeDcs();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(dcs);
        dcs.App = builder.Build();
        dcs.App.MapGrpcService<Can>();
        dcs.App.MapGrpcService<AdapterState>();
        dcs.App.MapGrpcService<CanSignals>();
        dcs.App.MapGrpcService<FileUpload>();
        dcs.App.MapGrpcService<Xcp>();
        dcs.App.MapGrpcService<Flash>();
        dcs.App.MapGrpcService<Info>();
        dcs.App.MapGrpcService<Adverts>();
        dcs.App.MapGrpcService<Characteristics>();
        dcs.App.MapGrpcService<Ota>();
        await dcs.App.StartAsync();
        var address = dcs.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        dcs.Address = address;
        dcs.Channel = GrpcChannel.ForAddress(address);
        return dcs;
    }

    /// <summary>
    /// Calls the generated client's constructor that takes a channel, so every client shares the
    /// one channel to this server.
    /// </summary>
    public T Client<T>() => (T)Activator.CreateInstance(typeof(T), Channel)!;

    /// <summary>
    /// All facades from one FakeDcs share the same Metadata object.
    /// </summary>
    public EcuClientFacade Facade(EcuFileOptions? files = null) => new(Client<CanConfigurationService.CanConfigurationServiceClient>(),
        Client<CanUsbAdapterStateService.CanUsbAdapterStateServiceClient>(), Client<CanSignalService.CanSignalServiceClient>(),
        Client<EcuCharacteristicService.EcuCharacteristicServiceClient>(), Metadata, MsOptions.Create(files ?? new EcuFileOptions()));

    /// <summary>
    /// SeedAndKey64 is given the test assembly's own path as an existing file; the fake stores any
    /// non-A2L upload as "seed&amp;key" whatever its contents.
    /// </summary>
    public EcuConfigProvider ConfigProvider(EcuClientFacade facade) => new(new EcuCharacteristicProvider(facade,
        Client<EcuCharacteristicService.EcuCharacteristicServiceClient>(), Client<EcuFileUploadService.EcuFileUploadServiceClient>(),
        DataPacks, MsOptions.Create(new EcuFileOptions { SeedAndKey64 = typeof(FakeDcs).Assembly.Location })), facade, DataPacks);

    public async ValueTask DisposeAsync()
    {
        // The client channel is closed before the server is shut down.
        Channel.Dispose();
        await App.DisposeAsync();
    }

    private static IEcuFirmwareDataPackRepository MakeDataPacks()
    {
        // LiteDB runs over a MemoryStream, so each FakeDcs has its own pack store and nothing
        // touches the disk.
        IDataPackRepositoryLite repository = new DataPackRepositoryLite(new LiteDatabase(new MemoryStream()));
        // One pack is added from Profile with S-records "S0" and four A2L files. UploadFile strips
        // the first four characters, so "A2L FR" comes back as location "FR".
        repository.AddEcuDataPack(Profile, Encoding.ASCII.GetBytes("S0"), A2L("FL"), A2L("FR"), A2L("RL"), A2L("RR")).Force();
        return repository;
        static byte[] A2L(string location) => Encoding.ASCII.GetBytes("A2L " + location);
    }

    internal sealed class MemoryMetadata : IMetadataStorage
    {
        public Settings Settings { get; set; } = new();
    }

    private sealed class Can(FakeDcs dcs) : CanConfigurationService.CanConfigurationServiceBase
    {
        /// <summary>
        /// Answers with ConfigurationResult as it is at the time of the call.
        /// </summary>
        public override Task<SetConfigurationResponse> SetConfiguration(SetConfigurationRequest request, ServerCallContext context) =>
            Task.FromResult(new SetConfigurationResponse { Result = dcs.ConfigurationResult });
    }

    private sealed class AdapterState(FakeDcs dcs) : CanUsbAdapterStateService.CanUsbAdapterStateServiceBase
    {
        public override async Task Subscribe(SubscriptionMessage request, IServerStreamWriter<CanUsbAdapterState> responseStream, ServerCallContext context)
        {
            // Streams adapter states until the client cancels the call.
            await foreach (var state in dcs.AdapterStates.Reader.ReadAllAsync(context.CancellationToken))
                await responseStream.WriteAsync(new CanUsbAdapterState { State = state });
        }
    }

    private sealed class CanSignals(FakeDcs dcs) : CanSignalService.CanSignalServiceBase
    {
        public override Task<UploadDbcFileResult> UploadDbcFile(UploadDbcFileRequest request, ServerCallContext context) =>
            Task.FromResult(new UploadDbcFileResult { Success = new() { FileToken = "dbc" } });

        public override async Task Subscribe(SubscriptionRequest request, IServerStreamWriter<SignalUpdate> responseStream, ServerCallContext context)
        {
            await foreach (var update in dcs.Signals.Reader.ReadAllAsync(context.CancellationToken))
                await responseStream.WriteAsync(update);
        }
    }

    private sealed class FileUpload(FakeDcs dcs) : EcuFileUploadService.EcuFileUploadServiceBase
    {
        public override Task<UploadFileResult> UploadFile(UploadFileRequest request, ServerCallContext context)
        {
            // A fresh GUID per upload keeps tokens distinct even when the same file is uploaded
            // twice.
            var token = Guid.NewGuid().ToString();
            lock (dcs.Files)
            {
                dcs.Uploads++;
                // For an A2L the contents after index 4 become the location, so contents shorter
                // than four characters would throw.
                dcs.Files[token] = request.FileType == UploadFileRequest.Types.FileType.A2L ? request.Contents.ToStringUtf8()[4..] : "seed&key";
            }
            return Task.FromResult(new UploadFileResult { Success = new() { FileToken = token } });
        }

        public override Task<DeleteFileResult> DeleteFile(DeleteFileRequest request, ServerCallContext context)
        {
            // Removing an unknown token leaves the dictionary unchanged.
            lock (dcs.Files)
                dcs.Files.Remove(request.FileToken);
            return Task.FromResult(new DeleteFileResult());
        }
    }

    private sealed class Xcp(FakeDcs dcs) : EcuCharacteristicService.EcuCharacteristicServiceBase
    {
        /// <summary>
        /// Returns the current Ecus, so clearing the list makes the next discovery find nothing.
        /// </summary>
        public override Task<DiscoverResponse> Discover(DiscoverRequest request, ServerCallContext context) =>
            Task.FromResult(new DiscoverResponse { Result = dcs.DiscoverResult, EcuResults = { dcs.Ecus } });

        /// <summary>
        /// ReadError wins over data. Otherwise the token leads to a location and the location to
        /// its values, and an unknown token or location fails the call.
        /// </summary>
        public override Task<ReadCharacteristicsResponse> ReadCharacteristics(ReadCharacteristicsRequest request, ServerCallContext context) =>
            Task.FromResult(dcs.ReadError is { } error
                ? new ReadCharacteristicsResponse { Error = new() { ErrorType = error } }
                : new ReadCharacteristicsResponse { Success = new() { Characteristics = { dcs.Values[dcs.Files[request.FileToken]] } } });

        public override Task<WriteCharacteristicsResponse> WriteCharacteristics(WriteCharacteristicsRequest request, ServerCallContext context)
        {
            // The write is recorded before WriteError is checked, so failed writes also show up in
            // Writes.
            var location = dcs.Files[request.FileToken];
            dcs.Writes.Add((location, request));
            if (dcs.WriteError is { } error)
                return Task.FromResult(new WriteCharacteristicsResponse { Error = new() { ErrorType = error } });
            // Replaces each written characteristic in place by name. A name that is not present
            // gives index -1, and the list indexer then throws.
            foreach (var written in request.Characteristics)
                dcs.Values[location][dcs.Values[location].FindIndex(c => c.Name == written.Name)] = written;
            return Task.FromResult(new WriteCharacteristicsResponse { Success = new() });
        }
    }

    private sealed class Flash(FakeDcs dcs) : EcuUpdateService.EcuUpdateServiceBase
    {
        public override async Task Update(UpdateRequest request, IServerStreamWriter<UpdateProgress> responseStream, ServerCallContext context)
        {
            // Only an FR A2L with the pack's "S0" S-records is accepted; anything else ends the
            // stream with InvalidArgument before any progress is sent.
            if (dcs.Files[request.FileToken] != "FR" || request.SRecordFile.ToStringUtf8() != "S0")
                throw new RpcException(new Status(StatusCode.InvalidArgument, "not the FR A2L file and the pack's S-records"));
            // Answers are written back to back in list order, with no delay.
            foreach (var answer in dcs.FlashAnswers)
                await responseStream.WriteAsync(answer);
        }
    }
}
