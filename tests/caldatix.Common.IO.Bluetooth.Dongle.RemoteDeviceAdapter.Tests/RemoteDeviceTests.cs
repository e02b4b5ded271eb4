using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Dongle.Core;
using caldatix.Common.IO.Bluetooth.Dongle.Core.Tests;
using caldatix.Common.IO.Bluetooth.Exceptions;

namespace caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter.Tests;

public class RemoteDeviceTests
{
    const string Service = "1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0";
    const string Control = "f7bf3564-fb6d-4e53-88a4-5e37e0326063";
    const string Data = "984227f3-34fc-4045-a5d0-2c581f81a153";
    const string Connect = "AT+GAPCONNECT=[0]AA:BB:CC:DD:EE:FF";

    // The dongle reports each characteristic as a "char" event (service and R/W flags) followed by
    // its "charValue" event (handle and UUID); the Generic Access service comes in 16-bit form.
    static readonly string[] Discovery =
    [
        $$$"""{768:"0000","evt":{"type":"char","propFormat":"-R-W","uuid":"{{{Service}}}"}}""",
        $$$"""{768:"0000","evt":{"type":"charValue","handle":"0012","uuid":"{{{Control}}}"}}""",
        $$$"""{768:"0000","evt":{"type":"char","propFormat":"---W","uuid":"{{{Service}}}"}}""",
        $$$"""{768:"0000","evt":{"type":"charValue","handle":"0014","uuid":"{{{Data}}}"}}""",
        """{768:"0000","evt":{"type":"char","propFormat":"-R--","uuid":"0x1800"}}""",
        """{768:"0000","evt":{"type":"charValue","handle":"0003","uuid":"0x2A00"}}""",
        """{769:"0000"}""",
    ];

    static FakeDongle Dongle(params string[] afterConnect) => new()
    {
        After = c => c == Connect ? afterConnect
            : c.StartsWith("AT+ENTERPASSKEY=") ? Discovery
            : c.StartsWith("AT+GATTCREAD=0003") ? ["""{775:"0000","evt":{"hex":"0x4F5441"}}"""]
            : c.StartsWith("AT+GATTCWRITEB=") ? ["""{776:"0000","evt":{"writeStatus":1}}"""]
            : [],
    };

    static async Task<IAsyncDisposableRemoteDevice> Paired(DongleApi api)
    {
        var device = RemoteDevice.Create(api, 0x0000AABBCCDDEEFF);
        await device.Pair("123456");
        await device.DiscoverServices();
        return device;
    }

    static ICharacteristic Characteristic(IRemoteDevice device, string uuid) =>
        device.Services.SelectMany(s => s.Characteristics).Single(c => c.Uuid == Guid.Parse(uuid));

    [Fact]
    public async Task Pairing_connects_with_the_pin_and_discovery_groups_characteristics_by_service()
    {
        using var dongle = Dongle("""{268:"0000"}""");
        using var api = dongle.Start();

        var device = await Paired(api);

        Assert.Equal(1, dongle.Count("AT+ENTERPASSKEY=123456"));
        Assert.Equal(ConnectionStatus.Connected, device.ConnectionState);
        var services = device.Services.ToDictionary(
            s => s.Uuid.ToString(),
            s => string.Join(",", s.Characteristics.Select(c => $"{c.Uuid}:{c.Properties}")));
        Assert.Equal(new Dictionary<string, string>
        {
            [Service] = $"{Control}:Read, Write,{Data}:Write",
            ["00001800-0000-1000-8000-00805f9b34fb"] = "00002a00-0000-1000-8000-00805f9b34fb:Read",
        }, services);

        var disconnects = dongle.Count("AT+GAPDISCONNECTALL");
        await device.DisposeAsync();
        Assert.Equal(disconnects + 1, dongle.Count("AT+GAPDISCONNECTALL"));
        Assert.Equal(ConnectionStatus.Disconnected, device.ConnectionState);
    }

    [Fact]
    public async Task A_refused_connection_fails_pairing_as_not_ready_and_leaves_nothing_to_discover()
    {
        using var dongle = Dongle("""{258:"0000"}""");
        using var api = dongle.Start();
        var device = RemoteDevice.Create(api, 0x0000AABBCCDDEEFF);
        var disconnects = dongle.Count("AT+GAPDISCONNECTALL");

        var refused = await Assert.ThrowsAsync<PairingException>(() => device.Pair("123456"));

        Assert.Equal(PairingResult.DeviceNotReady, refused.Result);
        Assert.Equal(disconnects + 1, dongle.Count("AT+GAPDISCONNECTALL"));
        Assert.Equal(ConnectionStatus.Disconnected, device.ConnectionState);
        await Assert.ThrowsAsync<PairingException>(device.DiscoverServices);
    }

    [Fact]
    public async Task A_read_returns_the_bytes_of_the_reported_value()
    {
        using var dongle = Dongle("""{268:"0000"}""");
        using var api = dongle.Start();
        var device = await Paired(api);

        Assert.Equal("OTA"u8.ToArray(), await Characteristic(device, "00002a00-0000-1000-8000-00805f9b34fb").ReadValue());
    }

    // The dongle reports every write as failed: only the OTA close command (4 on the control
    // characteristic) is sent without waiting for that report.
    [Theory]
    [InlineData(Control, 4, true)]
    [InlineData(Control, 3, false)]
    [InlineData(Data, 4, false)]
    public async Task Only_the_OTA_close_command_skips_the_write_confirmation(string uuid, byte value, bool succeeds)
    {
        using var dongle = Dongle("""{268:"0000"}""");
        using var api = dongle.Start();
        var device = await Paired(api);

        var write = Characteristic(device, uuid).WriteValue([value]);

        if (succeeds) await write;
        else await Assert.ThrowsAsync<GattOperationFailedException>(() => write);
    }
}
