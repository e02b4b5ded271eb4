/*
 * Tests the Bluetooth characteristic service end to end through a BluetoothCommunicationFacade.
 * The facade's private WindowsServices field is replaced with a connection manager that hands back
 * one TestDevice after ConnectDelay milliseconds. Reads and writes go from the service through the
 * facade to that device. The tests check values, access types, pairing counts, error mapping, and
 * that the device is released. The last test calls the facade's private advertisement conversion
 * directly on a subject of scanned advertisements, and xUnit builds new instances for each test.
 */
using System.Reactive.Subjects;
using System.Reflection;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Advertisements;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Exceptions;
using Google.Protobuf;
using jalnodor.DeviceCommunicationService.Bluetooth;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using BluetoothCharacteristicService = jalnodor.DeviceCommunicationService.Bluetooth.BluetoothCharacteristicService;

namespace jalnodor.DeviceCommunicationService.Tests;

/// <summary>
/// BluetoothCharacteristicService over the facade Program builds. The facade's Windows services are set to a
/// connection manager over a test device, since the real factory opens a device through WinRT.
/// </summary>
public class BluetoothTests
{
    /// <summary>
    /// Random per run, so no test depends on particular UUID values; being static, they are shared
    /// by all tests.
    /// </summary>
    private static readonly Guid ServiceUuid = Guid.NewGuid(), ReadOnly = Guid.NewGuid(), ReadWrite = Guid.NewGuid();

    private readonly TestDevice Device = new();
    /// <summary>
    /// Read plus Notify is expected to report AccessType.Read, and Read plus Write to report
    /// ReadWrite.
    /// </summary>
    private readonly TestCharacteristic Readable = new(ReadOnly, CharacteristicProperties.Read | CharacteristicProperties.Notify, [1, 2]);
    private readonly TestCharacteristic Writable = new(ReadWrite, CharacteristicProperties.Read | CharacteristicProperties.Write, [3]);
    private readonly BluetoothCommunicationFacade Facade = new(new BluetoothOptions());
    private readonly BluetoothCharacteristicService Service;
    /// <summary>
    /// The connect callback reads this each time it runs, so setting it inside a test still takes
    /// effect.
    /// </summary>
    private int ConnectDelay;

    public BluetoothTests()
    {
        Device.ServiceList.Add(new TestService(ServiceUuid, Readable, Writable));
        // The factory ignores its arguments and always returns the same device, so pairing and
        // disposal counts add up across connections.
        var manager = new BluetoothConnectionManager(async (_, _) =>
        {
            await Task.Delay(ConnectDelay);
            return Device;
        });
        // The field is looked up by name, so renaming it makes GetField return null and the
        // constructor throw.
        typeof(BluetoothCommunicationFacade).GetField("WindowsServices", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(Facade, new BluetoothCommunicationFacade.Services(System.Reactive.Linq.Observable.Never<Advertisement>(), manager));
        Service = new BluetoothCharacteristicService(Facade);
    }

    private GetRawValuesResponse Read(params Guid[] uuids)
    {
        // Blocks on Result, and address 1 and the PIN are the same for every read.
        var request = new GetRawValuesRequest { BluetoothAddress = 1, Pin = "123456", BluetoothOptions = new BluetoothRequestOptions() };
        request.CharacteristicUuid.AddRange(uuids.Select(x => x.ToString()));
        return Service.GetRawValues(request, new TestCallContext()).Result;
    }

    [Fact]
    public void Raw_values_are_read_from_the_paired_device_which_is_released_after_the_call()
    {
        // The middle UUID is unknown and is left out of the values rather than failing the read.
        var response = Read(ReadOnly, Guid.NewGuid(), ReadWrite);

        Assert.Equal([(ReadOnly.ToString(), AccessType.Read, "0102"), (ReadWrite.ToString(), AccessType.ReadWrite, "03")],
            response.Success.Values.Select(x => (x.CharacteristicUuid, x.AccessType, Convert.ToHexString(x.Value.ToByteArray()))));
        Assert.Equal(1, Device.PairCalls);
        Assert.True(Device.Disposed);
    }

    [Fact]
    public void Two_calls_for_one_address_at_once_run_one_after_the_other()
    {
        // The delay makes the second call start while the first is still connecting, so the two
        // must wait for each other.
        ConnectDelay = 100;
        var request = new GetRawValuesRequest { BluetoothAddress = 1, Pin = "123456", BluetoothOptions = new BluetoothRequestOptions() };
        request.CharacteristicUuid.Add(ReadOnly.ToString());

        var responses = Task.WhenAll(Service.GetRawValues(request, new TestCallContext()), Service.GetRawValues(request, new TestCallContext())).Result;

        Assert.All(responses, r => Assert.Null(r.Error));
        // One pairing per call shows that each call got its own connection.
        Assert.Equal(2, Device.PairCalls);
    }

    [Theory]
    [InlineData(true, null)]
    [InlineData(false, ErrorType.GattUuidNotFound)]
    public void A_write_to_a_missing_characteristic_fails_unless_told_otherwise(bool noErrorIfMissing, ErrorType? error)
    {
        var request = new SetRawValuesRequest { BluetoothAddress = 1, Pin = "123456", NoErrorIfMissingCharacteristic = noErrorIfMissing, BluetoothOptions = new() };
        // The missing UUID comes first, so without the flag the write of 7 to Writable is expected
        // not to happen.
        request.ValueParameters.Add(new SetRawValuesRequest.Types.ValueParameter { CharacteristicUuid = Guid.NewGuid().ToString(), Value = ByteString.CopyFrom(9) });
        request.ValueParameters.Add(new SetRawValuesRequest.Types.ValueParameter { CharacteristicUuid = ReadWrite.ToString(), Value = ByteString.CopyFrom(7) });

        var response = Service.SetRawValues(request, new TestCallContext()).Result;

        Assert.Equal(error, response.Error?.ErrorType);
        // Writable keeps 3 when the request fails.
        Assert.Equal(noErrorIfMissing ? [7] : [3], Writable.Value);
    }

    [Theory]
    [InlineData("AccessDenied", ErrorType.AccessDenied)]
    [InlineData("Unreachable", ErrorType.DeviceUnreachable)]
    [InlineData("Protocol", ErrorType.GattProtocolError)]
    [InlineData("Authentication", ErrorType.InsufficientAuthentication)]
    [InlineData("Bluetooth", ErrorType.GeneralBluetoothError)]
    [InlineData("Other", ErrorType.InternalError)]
    public void A_failed_read_gives_the_error_type_of_its_exception(string kind, ErrorType expected)
    {
        // Any exception outside the Bluetooth kinds is expected to map to InternalError.
        Readable.ReadError = kind switch
        {
            "AccessDenied" => new AccessDeniedException("denied"),
            "Unreachable" => new DeviceUnreachableException("gone"),
            "Protocol" => new GattProtocolErrorException("protocol", 0x0E, "unlikely"),
            "Authentication" => new GattInsufficientAuthenticationException("auth"),
            "Bluetooth" => new BluetoothException("radio"),
            _ => new InvalidOperationException("bug")
        };

        Assert.Equal(expected, Read(ReadOnly).Error.ErrorType);
        // The device is released even after a failed read.
        Assert.True(Device.Disposed);
    }

    /// <summary>Pairing is retried five times on Bluetooth errors only; a device that cannot be paired is released.</summary>
    [Theory]
    [InlineData(true, ErrorType.PairingError, 6)]
    [InlineData(false, ErrorType.InternalError, 1)]
    public void A_failed_pairing_is_retried_on_bluetooth_errors_and_reported(bool bluetoothError, ErrorType expected, int attempts)
    {
        Device.PairError = bluetoothError ? new PairingException("wrong pin", PairingResult.AuthenticationFailure) : new InvalidOperationException();

        Assert.Equal(expected, Read(ReadOnly).Error.ErrorType);
        // Six calls are the first attempt plus five retries, while a non-Bluetooth exception stops
        // after one.
        Assert.Equal(attempts, Device.PairCalls);
        Assert.True(Device.Disposed);
    }

    /// <summary>The facade's conversion of scanned advertisements (ConvertAdvertisementObservable).</summary>
    [Fact]
    public void An_advertisement_without_a_name_keeps_the_scan_going()
    {
        var scanned = new Subject<BleAdvertisement>();
        var convert = typeof(BluetoothCommunicationFacade).GetMethod("ConvertAdvertisementObservable", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Invoked through reflection because the method is private, and the cast fails if its
        // return type changes.
        var advertisements = (IObservable<Advertisement>)convert.Invoke(Facade, [scanned])!;
        var received = new List<Advertisement>();
        using var subscription = advertisements.Subscribe(received.Add);

        // A null name must become an empty string, and the scan goes on to the next advertisement.
        scanned.OnNext(new BleAdvertisement(DateTimeOffset.Now, 0xA1, null!, -60, BleAdvertisementType.UndirectedConnectable,
            [new BleManufacturerData(0x08BD, [1, 2])]));
        scanned.OnNext(new BleAdvertisement(DateTimeOffset.Now, 0xA2, "TPMS", -61, BleAdvertisementType.ScanResponse));

        // The expected list opens with an entry of address 0 and an empty name, before either
        // scanned advertisement is converted.
        Assert.Equal([(0ul, ""), (0xA1ul, ""), (0xA2ul, "TPMS")], received.Select(x => (x.BluetoothAddress, x.LocalName)));
        // UndirectedConnectable maps to AdvConnInd, and the manufacturer data's company id and
        // bytes pass through unchanged.
        Assert.Equal((Advertisement.Types.AdvertisementType.AdvConnInd, 0x08BD, "0102"),
            (received[1].Type, received[1].ManufacturerData[0].CompanyId, Convert.ToHexString(received[1].ManufacturerData[0].Data.ToByteArray())));
    }
}
