using System.Collections.Concurrent;
using System.Net;
using Google.Protobuf;
using Grpc.Core;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Bt = jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace jalnodor.Tests;

/// <summary>
/// A test double of the DCS on a loopback port, answering from what a test sets: the ECUs the
/// discovery finds, the characteristics an ECU read gives, the flash progress. It keeps what is
/// written, answers heartbeats and keeps the advertisement stream open without sending.
/// </summary>
public sealed class DcsDouble : IAsyncDisposable
{
    private WebApplication App = null!;

    public string Address { get; private set; } = "";
    public DiscoverResponse.Types.DiscoverResult DiscoverResult = DiscoverResponse.Types.DiscoverResult.Success;
    public readonly List<DiscoverResponse.Types.ECUResult> Ecus = [new() { Location = 0, Major = 1, Minor = 0, Build = 7, CmdID = 0x708, RspID = 0x70C }];
    public List<Characteristic> Values = Ecu(1, 1);
    public readonly ConcurrentDictionary<string, string> Files = new();
    public readonly ConcurrentQueue<WriteCharacteristicsRequest> Writes = new();
    public readonly List<UpdateProgress> FlashAnswers = [];

    public static List<Characteristic> Ecu(double manufacturer, double series) =>
    [
        new() { Name = "config.license.manu_id", Number = manufacturer }, new() { Name = "config.license.series_id", Number = series },
        new() { Name = "config.license.team_id", Number = 1 }
    ];

    public static async Task<DcsDouble> Start()
    {
        var dcs = new DcsDouble();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(dcs);
        dcs.App = builder.Build();
        dcs.App.MapGrpcService<Info>();
        dcs.App.MapGrpcService<Advertisements>();
        dcs.App.MapGrpcService<Can>();
        dcs.App.MapGrpcService<Xcp>();
        dcs.App.MapGrpcService<FileUpload>();
        dcs.App.MapGrpcService<Flash>();
        await dcs.App.StartAsync();
        dcs.Address = dcs.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return dcs;
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();

    private sealed class Info : InfoService.InfoServiceBase
    {
        public override Task<HeartbeatResponse> Heartbeat(HeartbeatRequest request, ServerCallContext context) =>
            Task.FromResult(new HeartbeatResponse());
    }

    private sealed class Advertisements : Bt.BluetoothAdvertisementService.BluetoothAdvertisementServiceBase
    {
        public override Task Subscribe(Bt.SubscriptionRequest request, IServerStreamWriter<Bt.AdvertisementsUpdate> responseStream,
            ServerCallContext context) => Task.Delay(Timeout.Infinite, context.CancellationToken);
    }

    private sealed class Can : CanConfigurationService.CanConfigurationServiceBase
    {
        public override Task<SetConfigurationResponse> SetConfiguration(SetConfigurationRequest request, ServerCallContext context) =>
            Task.FromResult(new SetConfigurationResponse());
    }

    private sealed class Xcp(DcsDouble dcs) : EcuCharacteristicService.EcuCharacteristicServiceBase
    {
        public override Task<DiscoverResponse> Discover(DiscoverRequest request, ServerCallContext context) =>
            Task.FromResult(new DiscoverResponse { Result = dcs.DiscoverResult, EcuResults = { dcs.Ecus } });

        public override Task<ReadCharacteristicsResponse> ReadCharacteristics(ReadCharacteristicsRequest request, ServerCallContext context) =>
            Task.FromResult(new ReadCharacteristicsResponse { Success = new() { Characteristics = { dcs.Values } } });

        public override Task<WriteCharacteristicsResponse> WriteCharacteristics(WriteCharacteristicsRequest request, ServerCallContext context)
        {
            dcs.Writes.Enqueue(request);
            return Task.FromResult(new WriteCharacteristicsResponse { Success = new() });
        }
    }

    private sealed class FileUpload(DcsDouble dcs) : EcuFileUploadService.EcuFileUploadServiceBase
    {
        public override Task<UploadFileResult> UploadFile(UploadFileRequest request, ServerCallContext context)
        {
            var token = Guid.NewGuid().ToString();
            dcs.Files[token] = request.Contents.ToStringUtf8();
            return Task.FromResult(new UploadFileResult { Success = new() { FileToken = token } });
        }

        public override Task<DeleteFileResult> DeleteFile(DeleteFileRequest request, ServerCallContext context)
        {
            dcs.Files.TryRemove(request.FileToken, out _);
            return Task.FromResult(new DeleteFileResult());
        }
    }

    private sealed class Flash(DcsDouble dcs) : EcuUpdateService.EcuUpdateServiceBase
    {
        public override async Task Update(UpdateRequest request, IServerStreamWriter<UpdateProgress> responseStream, ServerCallContext context)
        {
            foreach (var answer in dcs.FlashAnswers)
                await responseStream.WriteAsync(answer);
        }
    }
}
