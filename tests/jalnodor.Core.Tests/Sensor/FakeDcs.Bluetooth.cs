/*
 * Serves the sensor-side gRPC services from public state that a test sets up and then inspects.
 * AddSensor seeds a sensor's characteristic bytes, Advertise pushes an encoded advertisement into
 * a channel, and the error fields and OtaAnswers shape the next answers. The nested Info, Adverts,
 * Characteristics and Ota services all hold the same FakeDcs and read or change these collections
 * directly, so whatever a test sets before a call decides that call's answer. Afterwards the test
 * reads SensorWrites, OtaUpdates and OtaFiles to see what reached the device side. The sensor pack
 * repository is built once per instance, in an in-memory LiteDB.
 */
using System.Threading.Channels;
using caldatix.OneSystem.Common.Tpms.Encryption;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using jalnodor.Core.FirmwareDataPack;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using LiteDB;
using BluetoothErrorType = jalnodor.DeviceCommunicationService.Bluetooth.Interface.ErrorType;

namespace jalnodor.Core.Tests.Ecu;

/// <summary>
/// The DCS's Bluetooth side: it answers heartbeats and info, sends the advertisements a test writes,
/// keeps each sensor's characteristics by UUID (or answers with an error), and runs OTA updates with
/// the answers a test sets. The sensor packs are the shipped TPMS one at version 4.0 (the version a
/// TPMS 4.x advertisement gives), with TYRE_TYPE read-only.
/// </summary>
internal sealed partial class FakeDcs
{
    /// <summary>
    /// Unbounded, so Advertise never waits. Each update is read by one reader only, so two open
    /// subscriptions would split the updates between them.
    /// </summary>
    public readonly Channel<AdvertisementsUpdate> Advertisements = System.Threading.Channels.Channel.CreateUnbounded<AdvertisementsUpdate>();
    /// <summary>
    /// Keyed by Bluetooth address, then by characteristic UUID string. GetRawValues and
    /// SetRawValues index the outer map directly, so an address that AddSensor never added throws
    /// instead of answering.
    /// </summary>
    public readonly Dictionary<ulong, Dictionary<string, byte[]>> Sensors = new();
    /// <summary>
    /// Every SetRawValues request lands here, including those answered with SetError, because it is
    /// recorded before the error check.
    /// </summary>
    public readonly List<SetRawValuesRequest> SensorWrites = [];
    /// <summary>
    /// Maps a file token to the uploaded contents. UploadFile adds an entry, DeleteFile removes it,
    /// and Update accepts a token only while it is still present here.
    /// </summary>
    public readonly Dictionary<string, byte[]> OtaFiles = new();
    /// <summary>
    /// Every Update call streams these in list order. An Error entry does not stop the stream, so
    /// the answers after it are still sent.
    /// </summary>
    public readonly List<UpdateProgress> OtaAnswers = [];
    public readonly List<UpdateRequest> OtaUpdates = [];
    /// <summary>
    /// While set, each get or set call answers with this error and changes nothing; null lets calls
    /// through.
    /// </summary>
    public BluetoothErrorType? GetError, SetError;
    public bool UploadFails;

    public ISensorFirmwareDataPackRepository SensorPacks { get; } = MakeSensorPacks();

    private static ISensorFirmwareDataPackRepository MakeSensorPacks()
    {
        // The replacements below only take effect when the resource's JSON text matches exactly,
        // spacing included. Otherwise they change nothing, and the pack keeps its own version and
        // TYRE_TYPE access.
        using var stream = typeof(EmbeddedDataPacks).Assembly.GetManifestResourceStream("DataPacks.tpms.json")!;
        var gatt = new StreamReader(stream).ReadToEnd().Replace("\"major_version\": \"1\"", "\"major_version\": \"4\"")
            .Replace("\"Type of the tyre\", \"readable\": true, \"writeable\": true", "\"Type of the tyre\", \"readable\": true, \"writeable\": false");
        IDataPackRepositoryLite repository = new DataPackRepositoryLite(new LiteDatabase(new MemoryStream()));
        // The three bytes "GBL" become the pack's firmware file, and Ota.Update later accepts only
        // an upload with exactly these bytes.
        repository.AddSensorDataPack(gatt, "GBL"u8.ToArray()).Force();
        return repository;
    }

    /// <summary>
    /// The number fills one hex digit of the first group, so only 0 to 9 give a valid GUID; 10
    /// makes that group nine characters and Guid.Parse throws. Callers use its lowercase ToString
    /// form as the dictionary key.
    /// </summary>
    public static Guid Uuid(int characteristic) => Guid.Parse($"4a1e000{characteristic}-0b5d-4c6e-9f10-5e2d7c3a8b01");

    /// <summary>
    /// A TPMS 4.0 advertisement, its payload encrypted with the key used without a licence.
    /// </summary>
    public async Task Advertise(ulong address, DateTimeOffset seen, int rssi = -50, int pressureSteps = 100, int manufacturer = 1, int series = 1)
    {
        (long Value, int Bits)[] fields = [(1, 6), (0b10000, 8), (200, 8), (65, 8), (50, 8), (60, 8), (15, 8), (pressureSteps, 11),
            (manufacturer, 5), (series, 6), (1, 10), (9, 5), (2, 2), (3, 4), (4, 7)];
        // Each field is written most significant bit first in exactly Bits bits, so (1, 6) gives
        // 000001, and a value wider than Bits loses its high bits. The defaults total 104 bits,
        // which is 13 bytes, so the padding loop adds nothing unless the table changes.
        var bits = fields.SelectMany(f => Enumerable.Range(0, f.Bits).Select(i => (f.Value >> (f.Bits - 1 - i)) & 1)).ToList();
        while (bits.Count % 8 != 0)
            bits.Add(0);
        // Packs each group of eight bits into a byte, with the first bit highest.
        var plain = bits.Chunk(8).Select(b => (byte)b.Aggregate(0L, (acc, bit) => acc << 1 | bit)).ToArray();
        await Advertisements.Writer.WriteAsync(new AdvertisementsUpdate
        {
            Advertisements =
            {
                new Advertisement
                {
                    // The timestamp comes from seen, so a test can make a sensor look long unseen.
                    // The manufacturer data below is one leading byte followed by the encoded
                    // payload.
                    BluetoothAddress = address, LocalName = "BF1W", SignalStrengthInDBm = rssi, Timestamp = Timestamp.FromDateTimeOffset(seen),
                    Type = Advertisement.Types.AdvertisementType.AdvInd,
                    ManufacturerData = { new Advertisement.Types.ManufacturerData { CompanyId = 0x08BD, Data = ByteString.CopyFrom([0x40, .. PayloadCipher.Encode(plain, new byte[32])]) } }
                }
            }
        });
    }

    /// <summary>
    /// The characteristics of the shipped pack's Standard variant: ids 1-1-1, everything else 0.
    /// </summary>
    public void AddSensor(ulong address) => Sensors[address] = new()
    {
        [Uuid(1).ToString()] = [0, 0, 0, 1], [Uuid(2).ToString()] = [0, 0, 0, 1], [Uuid(3).ToString()] = [0, 0, 0, 1], [Uuid(4).ToString()] = [0, 0, 0, 0],
        [Uuid(5).ToString()] = [0], [Uuid(6).ToString()] = [0], [Uuid(7).ToString()] = [0]
    };

    private sealed class Info : InfoService.InfoServiceBase
    {
        public override Task<HeartbeatResponse> Heartbeat(HeartbeatRequest request, ServerCallContext context) => Task.FromResult(new HeartbeatResponse());

        /// <summary>
        /// The full info package is the text "package" only when the request asks for it, and is
        /// empty otherwise.
        /// </summary>
        public override Task<GetInfoResponse> GetInfo(GetInfoRequest request, ServerCallContext context) =>
            Task.FromResult(new GetInfoResponse { Version = "1.0", FullInfoPackageContents = ByteString.CopyFromUtf8(request.IncludeFullInfoPackage ? "package" : "") });
    }

    private sealed class Adverts(FakeDcs dcs) : BluetoothAdvertisementService.BluetoothAdvertisementServiceBase
    {
        public override async Task Subscribe(SubscriptionRequest request, IServerStreamWriter<AdvertisementsUpdate> responseStream, ServerCallContext context)
        {
            // Forwards channel updates until the call's cancellation token fires; ReadAllAsync
            // then throws and the subscription ends.
            await foreach (var update in dcs.Advertisements.Reader.ReadAllAsync(context.CancellationToken))
                await responseStream.WriteAsync(update);
        }
    }

    private sealed class Characteristics(FakeDcs dcs) : BluetoothCharacteristicService.BluetoothCharacteristicServiceBase
    {
        public override Task<GetRawValuesResponse> GetRawValues(GetRawValuesRequest request, ServerCallContext context)
        {
            if (dcs.GetError is { } error)
                return Task.FromResult(new GetRawValuesResponse { Error = new() { ErrorType = error } });
            var values = dcs.Sensors[request.BluetoothAddress];
            // UUIDs the sensor has no entry for are dropped rather than reported, and the rest
            // keep the request's order.
            return Task.FromResult(new GetRawValuesResponse
            {
                Success = new() { Values = { request.CharacteristicUuid.Where(values.ContainsKey).Select(u => new RawValueResult { CharacteristicUuid = u, Value = ByteString.CopyFrom(values[u]) }) } }
            });
        }

        public override Task<SetValuesResponse> SetRawValues(SetRawValuesRequest request, ServerCallContext context)
        {
            dcs.SensorWrites.Add(request);
            if (dcs.SetError is { } error)
                return Task.FromResult(new SetValuesResponse { Error = new() { ErrorType = error } });
            // Each value replaces or adds the stored bytes under its UUID string, so a later
            // GetRawValues returns what was written.
            foreach (var value in request.ValueParameters)
                dcs.Sensors[request.BluetoothAddress][value.CharacteristicUuid] = value.Value.ToByteArray();
            return Task.FromResult(new SetValuesResponse { Success = new() });
        }

        public override Task<DisconnectFromSensorResponse> DisconnectFromSensor(DisconnectFromSensorRequest request, ServerCallContext context) =>
            Task.FromResult(new DisconnectFromSensorResponse());
    }

    private sealed class Ota(FakeDcs dcs) : BlueGeckoOtaUpdateService.BlueGeckoOtaUpdateServiceBase
    {
        public override Task<UploadFileResult> UploadFile(UploadFileRequest request, ServerCallContext context)
        {
            if (dcs.UploadFails)
                return Task.FromResult(new UploadFileResult { Error = new() { ErrorType = UploadFileResult.Types.ErrorData.Types.ErrorType.FileError } });
            // A fresh token is made per upload, so uploading the same bytes twice yields two
            // entries.
            var token = Guid.NewGuid().ToString();
            dcs.OtaFiles[token] = request.Contents.ToByteArray();
            return Task.FromResult(new UploadFileResult { Success = new() { FileToken = token } });
        }

        public override Task<DeleteFileResult> DeleteFile(DeleteFileRequest request, ServerCallContext context)
        {
            dcs.OtaFiles.Remove(request.FileToken);
            return Task.FromResult(new DeleteFileResult { Success = new() });
        }

        public override async Task Update(UpdateRequest request, IServerStreamWriter<UpdateProgress> responseStream, ServerCallContext context)
        {
            // An unknown or deleted token, or contents other than "GBL", fail the call before it
            // is recorded in OtaUpdates.
            if (!dcs.OtaFiles.TryGetValue(request.FileToken, out var file) || !file.SequenceEqual("GBL"u8.ToArray()))
                throw new RpcException(new Status(StatusCode.InvalidArgument, "not the pack's GBL file"));
            dcs.OtaUpdates.Add(request);
            foreach (var answer in dcs.OtaAnswers)
                await responseStream.WriteAsync(answer);
        }
    }
}
