/*
 * Wraps a Windows Bluetooth LE device, found by its address, behind the library's remote-device
 * interface. Create looks the device up and gives it a logger named after the address. Pair
 * answers Windows' pairing request through an event handler that is attached only for the length
 * of the call. DiscoverServices opens a GATT session that is kept open, then fills the service
 * list; each nested Service later fills its own Characteristic list, and every read bypasses
 * Windows' cache. Every Windows call goes through WinRt.Call, and every GATT status goes through
 * WinRt.Check, so failures reach callers as the library's Bluetooth exceptions.
 */
using System.Reactive.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Exceptions;
using caldatix.Common.Utilities.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace caldatix.Common.IO.Bluetooth.Windows.Ble;

/// <summary>
/// A Bluetooth LE device reached through Windows' own stack: PIN pairing with the device and its GATT
/// services. Disposing it releases the services and the link.
/// </summary>
public sealed class RemoteDevice : IAsyncDisposableRemoteDevice
{
    /// <summary>
    /// The wrapped WinRT device; this object owns it and DisposeAsync disposes it last.
    /// </summary>
    private readonly BluetoothLEDevice Device;
    private readonly ILogger Logger;
    /// <summary>
    /// Null until the first DiscoverServices; it is kept so that later discoveries reuse it and
    /// DisposeAsync can release it.
    /// </summary>
    private GattSession? Session;
    /// <summary>
    /// Starts empty so that Services can be read before discovery; each discovery replaces the
    /// whole list.
    /// </summary>
    private List<IService> ServiceList = new();

    private RemoteDevice(BluetoothLEDevice device, ILogger logger)
    {
        Device = device;
        Logger = logger;
        // FromEvent attaches to ConnectionStatusChanged only while something is subscribed, and
        // emits only when the event is raised, not on subscribe. Each status is reduced to
        // Connected or Disconnected, and DistinctUntilChanged drops repeats: Disconnected,
        // Disconnected, Connected yields two values.
        ConnectionStatusUpdates = Observable
            .FromEvent<global::Windows.Foundation.TypedEventHandler<BluetoothLEDevice, object>, ConnectionStatus>(
                handler => (sender, _) => handler(ToStatus(sender.ConnectionStatus)),
                handler => Device.ConnectionStatusChanged += handler,
                handler => Device.ConnectionStatusChanged -= handler)
            .DistinctUntilChanged();
    }

    /// <summary>The device with the given Bluetooth address; DeviceUnreachableException if Windows cannot find it.</summary>
    public static async Task<IAsyncDisposableRemoteDevice> Create(ulong id, ILogger logger)
    {
        // Windows yields null when it finds no device, and the ?? turns that into an exception.
        // X12 prints the 48-bit address as 12 hex digits, so 0x1A2B3C4D5E6F appears as
        // 1A2B3C4D5E6F.
        var device = await WinRt.Call(() => BluetoothLEDevice.FromBluetoothAddressAsync(id).AsTask())
                     ?? throw new DeviceUnreachableException($"No Bluetooth LE device with address {id:X12}.");
        return new RemoteDevice(device, logger.CreateSectionLogger($"{id:X12}"));
    }

    public IReadOnlyList<IService> Services => ServiceList;

    /// <summary>
    /// Read live on each access, with the same reduction as the updates.
    /// </summary>
    public ConnectionStatus ConnectionState => ToStatus(Device.ConnectionStatus);

    public IObservable<ConnectionStatus> ConnectionStatusUpdates { get; }

    /// <summary>
    /// Pairs with the PIN (the device asks for it, or only for a confirmation); a device that is paired
    /// already is left as it is. Any other outcome throws PairingException with Windows' result.
    /// </summary>
    public async Task Pair(string? pin = null)
    {
        var pairing = Device.DeviceInformation.Pairing;
        // A device that is already paired returns at once, without attaching the handler or
        // calling PairAsync.
        if (pairing.IsPaired)
        {
            return;
        }

        // Captures pin. A ProvidePin request gets the pin, or an empty string when none was given;
        // the confirmation kinds are accepted with no value.
        void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            Logger.Debug("Pairing requested: {0}", args.PairingKind);
            if (args.PairingKind == DevicePairingKinds.ProvidePin)
            {
                args.Accept(pin ?? "");
            }
            else
            {
                args.Accept();
            }
        }

        // Attached before PairAsync because the request is raised during that call. The finally
        // block detaches it, so repeated Pair calls do not stack handlers.
        pairing.Custom.PairingRequested += OnPairingRequested;
        try
        {
            var result = await WinRt.Call(() => pairing.Custom.PairAsync(
                DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ConfirmPinMatch,
                DevicePairingProtectionLevel.Default).AsTask());
            Logger.Info("Pairing: {0}", result.Status);
            if (result.Status is not (DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired))
            {
                // Matches by enum member name: a Windows status whose name PairingResult also has
                // keeps that member; any other becomes Failed.
                var reason = Enum.TryParse<PairingResult>(result.Status.ToString(), out var r) ? r : PairingResult.Failed;
                throw new PairingException($"Pairing failed: {result.Status}", reason);
            }
        }
        finally
        {
            pairing.Custom.PairingRequested -= OnPairingRequested;
        }
    }

    /// <summary>Reads the GATT services from the device, not from Windows' cache, and keeps the link up while in use.</summary>
    public async Task DiscoverServices()
    {
        // Created only on the first call; later discoveries keep the same session.
        Session ??= await WinRt.Call(() => GattSession.FromDeviceIdAsync(Device.BluetoothDeviceId).AsTask());
        Session.MaintainConnection = true;

        var result = await WinRt.Call(() => Device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask());
        // Unreachable, access denied and ATT errors get their own exceptions; other failures
        // become a discovery failure.
        WinRt.Check(result.Status, result.ProtocolError, "Discovering services", message => new GattServiceDiscoveryFailedException(message));
        // Each new Service starts with no characteristics until its DiscoverCharacteristics runs.
        ServiceList = result.Services.Select(x => (IService)new Service(x)).ToList();
        Logger.Debug("{0} services discovered", ServiceList.Count);
    }

    public ValueTask DisposeAsync()
    {
        // Services are closed before the session and the device. All of the work is synchronous,
        // so a completed task is returned.
        foreach (var service in ServiceList)
        {
            service.Close();
        }
        Session?.Dispose();
        Device.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Only Connected counts as connected; every other Windows status reads as Disconnected.
    /// </summary>
    private static ConnectionStatus ToStatus(BluetoothConnectionStatus status) =>
        status == BluetoothConnectionStatus.Connected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected;

    /// <summary>
    /// Holds one WinRT service; Close disposes it, and RemoteDevice.DisposeAsync calls Close.
    /// </summary>
    private sealed class Service(GattDeviceService service) : IService
    {
        private List<ICharacteristic> CharacteristicList = new();

        public Guid Uuid => service.Uuid;

        public IReadOnlyList<ICharacteristic> Characteristics => CharacteristicList;

        public async Task DiscoverCharacteristics()
        {
            var result = await WinRt.Call(() => service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask());
            WinRt.Check(result.Status, result.ProtocolError, "Discovering characteristics", message => new GattServiceDiscoveryFailedException(message));
            // Replaces the earlier list on each call, like the service list.
            CharacteristicList = result.Characteristics.Select(x => (ICharacteristic)new Characteristic(x)).ToList();
        }

        public void Close() => service.Dispose();
    }

    private sealed class Characteristic(GattCharacteristic characteristic) : ICharacteristic
    {
        public Guid Uuid => characteristic.Uuid;

        /// <summary>Windows' property flags have the same values as CharacteristicProperties.</summary>
        public CharacteristicProperties Properties => (CharacteristicProperties)(uint)characteristic.CharacteristicProperties;

        public string UserDescription => characteristic.UserDescription;

        public async Task<byte[]> ReadValue()
        {
            var result = await WinRt.Call(() => characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask());
            WinRt.Check(result.Status, result.ProtocolError, $"Reading {Uuid}", message => new GattOperationFailedException(message));
            // Turns the returned buffer into the byte array that callers get.
            return result.Value.ToArray();
        }

        /// <summary>Without response only where the characteristic allows nothing else.</summary>
        public async Task WriteValue(byte[] bytes)
        {
            // Traced: Write set gives WithResponse; only WriteWithoutResponse set gives
            // WithoutResponse; neither set gives WithResponse, and the device decides the outcome.
            var option = Properties.HasFlag(CharacteristicProperties.Write) || !Properties.HasFlag(CharacteristicProperties.WriteWithoutResponse)
                ? GattWriteOption.WriteWithResponse
                : GattWriteOption.WriteWithoutResponse;
            var result = await WinRt.Call(() => characteristic.WriteValueWithResultAsync(bytes.AsBuffer(), option).AsTask());
            WinRt.Check(result.Status, result.ProtocolError, $"Writing {Uuid}", message => new GattOperationFailedException(message));
        }
    }
}
