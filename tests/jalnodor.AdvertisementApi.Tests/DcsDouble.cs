using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Grpc.Core;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace jalnodor.AdvertisementApi.Tests;

/// <summary>
/// Test double of a DCS on loopback, with the two services the API calls: it answers heartbeats,
/// gives a fixed info package and keeps an advertisement stream open without sending.
/// </summary>
public static class DcsDouble
{
    public const string InfoPackage = "the DCS's info package";

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<WebApplication> Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        var app = builder.Build();
        app.MapGrpcService<Info>();
        app.MapGrpcService<Advertisements>();
        await app.StartAsync();
        return app;
    }

    public class Info : InfoService.InfoServiceBase
    {
        public override Task<HeartbeatResponse> Heartbeat(HeartbeatRequest request, ServerCallContext context) =>
            Task.FromResult(new HeartbeatResponse());

        public override Task<GetInfoResponse> GetInfo(GetInfoRequest request, ServerCallContext context) =>
            Task.FromResult(new GetInfoResponse { Version = "1.0", FullInfoPackageContents = ByteString.CopyFromUtf8(InfoPackage) });
    }

    public class Advertisements : BluetoothAdvertisementService.BluetoothAdvertisementServiceBase
    {
        public override Task Subscribe(SubscriptionRequest request, IServerStreamWriter<AdvertisementsUpdate> responseStream, ServerCallContext context) =>
            Task.Delay(Timeout.Infinite, context.CancellationToken);
    }
}
