/*
 * Hand-written doubles for the device communication tests. A gRPC call context and a response
 * stream let service methods be called directly. The Bluetooth device, service and characteristic
 * objects fail in the ways a test sets through public fields. A CAN provider plays one ECU that
 * answers XCP. Tests read back what the doubles recorded: the messages written, the pair calls,
 * disposal and the written characteristic values.
 */
using System.Reactive.Linq;
using bravelia.Comm.CAN;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using Grpc.Core;

namespace jalnodor.DeviceCommunicationService.Tests;

/// <summary>The call context gRPC hands a service method; only the cancellation token is read.</summary>
internal sealed class TestCallContext(CancellationToken token = default) : ServerCallContext
{
    protected override string MethodCore => "";
    protected override string HostCore => "";
    protected override string PeerCore => "test";
    protected override DateTime DeadlineCore => DateTime.MaxValue;
    protected override Metadata RequestHeadersCore { get; } = new();
    protected override CancellationToken CancellationTokenCore => token;
    protected override Metadata ResponseTrailersCore { get; } = new();
    protected override Status StatusCore { get; set; }
    protected override WriteOptions? WriteOptionsCore { get; set; }
    protected override AuthContext AuthContextCore => new(null, new());
    /// <summary>
    /// Propagating the context to child calls is not offered; a path that tries it fails with
    /// NotSupportedException.
    /// </summary>
    protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) => throw new NotSupportedException();
    protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
}

internal sealed class TestStream<T> : IServerStreamWriter<T>
{
    public List<T> Messages { get; } = new();
    public WriteOptions? WriteOptions { get; set; }

    public Task WriteAsync(T message)
    {
        // The lock keeps concurrent writes from losing entries; the tests read Messages only after
        // the call has finished.
        lock (Messages) Messages.Add(message);
        return Task.CompletedTask;
    }
}

/// <summary>A sensor: its services and characteristics; Pair and reads throw what a test gives them.</summary>
internal sealed class TestDevice : IAsyncDisposableRemoteDevice
{
    public Exception? PairError;
    public int PairCalls;
    public bool Disposed;
    public List<IService> ServiceList { get; } = new();

    public Task Pair(string pin = null!)
    {
        PairCalls++;
        // A set PairError comes back as a faulted task rather than a throw, so it surfaces where
        // the caller awaits.
        return PairError is null ? Task.CompletedTask : Task.FromException(PairError);
    }

    public Task DiscoverServices() => Task.CompletedTask;
    public IReadOnlyList<IService> Services => ServiceList;
    public ConnectionStatus ConnectionState => ConnectionStatus.Connected;
    /// <summary>
    /// The status stream never emits and never completes, so the device stays Connected throughout.
    /// </summary>
    public IObservable<ConnectionStatus> ConnectionStatusUpdates => Observable.Never<ConnectionStatus>();

    public ValueTask DisposeAsync()
    {
        Disposed = true;
        return ValueTask.CompletedTask;
    }
}

internal sealed class TestService(Guid uuid, params ICharacteristic[] characteristics) : IService
{
    public Guid Uuid => uuid;
    public IReadOnlyList<ICharacteristic> Characteristics => characteristics;
    public Task DiscoverCharacteristics() => Task.CompletedTask;
    public void Close() { }
}

internal sealed class TestCharacteristic(Guid uuid, CharacteristicProperties properties, byte[] value) : ICharacteristic
{
    public Exception? ReadError;
    public byte[] Value = value;
    public Guid Uuid => uuid;
    public CharacteristicProperties Properties => properties;
    public string UserDescription => "";
    /// <summary>
    /// With ReadError set the read faults; otherwise it returns the current Value, which WriteValue
    /// replaces, so a read after a write gives the written bytes.
    /// </summary>
    public Task<byte[]> ReadValue() => ReadError is null ? Task.FromResult(Value) : Task.FromException<byte[]>(ReadError);

    public Task WriteValue(byte[] bytes)
    {
        Value = bytes;
        return Task.CompletedTask;
    }
}

/// <summary>
/// A CAN bus with one ECU that answers XCP on CAN: the GET_SLAVE_ID broadcast, CONNECT, GET_ID (the text is
/// uploaded), UPLOAD and DISCONNECT. Answers arrive before send returns.
/// </summary>
internal sealed class TestEcuBus(uint cmdId, uint rspId, string idText) : ICANProvider
{
    private EventHandler<CANEventArgs>? Clients;
    /// <summary>
    /// Bytes of the ID text still to be handed out by UPLOAD; GET_ID refills it and each UPLOAD
    /// takes bytes from its front.
    /// </summary>
    private byte[] Upload = Array.Empty<byte>();

    public bool isAvailable() => true;
    public bool open(CANConfiguration config) => true;
    public void close() { }
    public void Dispose() { }
    public void registerClient(EventHandler<CANEventArgs> client)
    {
        lock (this) Clients += client;
    }

    public void unregisterClient(EventHandler<CANEventArgs> client)
    {
        lock (this) Clients -= client;
    }

    public int send(uint canID, byte[] data, FrameType type = FrameType.CC)
    {
        // A transport-layer command, first byte 0xF2, sent on any ID other than the command ID is
        // taken as the GET_SLAVE_ID broadcast. Its answer carries the letters XCP followed by the
        // command ID as four bytes in the machine's byte order.
        if (data[0] == 0xF2 && canID != cmdId)
            Answer([0xFF, (byte)'X', (byte)'C', (byte)'P', .. BitConverter.GetBytes(cmdId)]);
        else if (canID == cmdId)
        {
            switch (data[0])
            {
                // 0xFF is CONNECT; 0xFE, DISCONNECT, gets a bare positive answer.
                case 0xFF: Answer([0xFF, 0x05, 0x00, 8, 8, 0, 1, 1]); break;
                case 0xFE: Answer([0xFF]); break;
                case 0xFA:
                    // GET_ID answers with only the text's length, as four bytes after the header,
                    // and leaves the text itself for UPLOAD.
                    Upload = System.Text.Encoding.ASCII.GetBytes(idText);
                    Answer([0xFF, 0, 0, 0, .. BitConverter.GetBytes(Upload.Length)]);
                    break;
                case 0xF5:
                    // UPLOAD hands out the next data[1] bytes. For 4_1_7_FR, an UPLOAD of 5
                    // answers 0xFF plus 4_1_7 and leaves _FR; asking for more than remains gives
                    // only what is left.
                    Answer([0xFF, .. Upload.Take(data[1])]);
                    Upload = Upload.Skip(data[1]).ToArray();
                    break;
                // Any other command gets the error answer 0xFE with code 0x20.
                default: Answer([0xFE, 0x20]); break;
            }
        }
        return data.Length;
    }

    private void Answer(byte[] data)
    {
        var bus = "test";
        // Clients are invoked on the caller's thread, inside send, which is why answers arrive
        // before send returns.
        Clients?.Invoke(this, new CANEventArgs(new CANFrame(ref bus, rspId, data, false, FrameType.CC)));
    }
}
