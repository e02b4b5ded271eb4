/*
 * Drives DongleApi against FakeDongle's side of the AT-command exchange. Tests set error codes per
 * command through ErrorFor and extra reply lines through After, and feed scan lines with
 * Advertise. They then check the advertisements, the errors and the commands sent. Advertisements
 * arrive asynchronously, so Scan buffers them, and tests wait with a timeout.
 */
using System.Collections.Concurrent;
using caldatix.Common.IO.Bluetooth.Ble.Advertisements;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core.Tests;

public class DongleApiTests
{
    // Flags, then manufacturer 0x08BD with the data 01 02.
    const string ScanData = "02010605FFBD080102";

    sealed class Scan : IDisposable
    {
        public readonly BlockingCollection<BleAdvertisement> Ads = new();
        public readonly List<Exception> Errors = new();
        readonly IDisposable Subscription;

        /// <summary>
        /// Errors are collected rather than thrown, so a test can assert that none reached the
        /// subscriber.
        /// </summary>
        public Scan(DongleApi api) => Subscription = api.Advertisements.Subscribe(Ads.Add, Errors.Add);

        public void Dispose() => Subscription.Dispose();
    }

    [Theory]
    [InlineData(0, BleAdvertisementType.UndirectedConnectable)]
    [InlineData(1, BleAdvertisementType.UndirectedScannable)]
    [InlineData(2, BleAdvertisementType.ScanResponse)]
    [InlineData(3, BleAdvertisementType.UndirectedNonConnectable)]
    [InlineData(4, BleAdvertisementType.DirectedConnectable)]
    public void A_scan_line_becomes_an_advertisement_of_its_type(int type, BleAdvertisementType expected)
    {
        using var dongle = new FakeDongle();
        using var api = dongle.Start();
        using var scan = new Scan(api);

        dongle.Advertise(type, ScanData);

        Assert.True(scan.Ads.TryTake(out var ad, 5000));
        Assert.Equal((expected, 0x0000AABBCCDDEEFFUL, (short)-60), (ad.Type, ad.Id, ad.SignalStrength));
        var manufacturer = Assert.Single(ad.ManufacturerData);
        // The company ID is the bytes BD 08 of ScanData, read low byte first.
        Assert.Equal(0x08BD, manufacturer.CompanyId);
        Assert.Equal(new byte[] { 1, 2 }, manufacturer.Data);
    }

    [Fact]
    public void A_zero_length_AD_block_does_not_drop_the_advertisement()
    {
        using var dongle = new FakeDongle();
        using var api = dongle.Start();
        using var scan = new Scan(api);

        // 00 00 adds an AD block whose length byte is zero after the complete blocks, and the
        // manufacturer block before it must still arrive.
        dongle.Advertise(0, ScanData + "0000");

        Assert.True(scan.Ads.TryTake(out var ad, 5000));
        Assert.Equal(new byte[] { 1, 2 }, Assert.Single(ad.ManufacturerData).Data.ToArray());
    }

    [Fact]
    public void A_scan_start_that_succeeds_on_retry_runs_the_scan()
    {
        using var dongle = new FakeDongle();
        using var api = dongle.Start();
        var attempts = 0;
        // Only the first AT+FINDSCANDATA= gets error 5. The retry succeeds, and no error may reach
        // the subscriber.
        dongle.ErrorFor = c => c == "AT+FINDSCANDATA=" && attempts++ == 0 ? 5 : 0;
        using var scan = new Scan(api);

        dongle.Advertise(0, ScanData);

        Assert.Empty(scan.Errors);
        Assert.True(scan.Ads.TryTake(out _, 5000));
    }

    [Fact]
    public void DisconnectAll_while_scanning_keeps_each_advertisement_coming_once()
    {
        using var dongle = new FakeDongle();
        using var api = dongle.Start();
        using var scan = new Scan(api);

        Assert.True(api.DisconnectAll().IsSuccess);
        dongle.Advertise(0, ScanData);

        Assert.True(scan.Ads.TryTake(out _, 5000));
        // A single Advertise call must yield exactly one advertisement.
        Assert.False(scan.Ads.TryTake(out _, 500));
    }

    [Fact]
    public void The_firmware_version_is_read_from_the_reply_to_ATI()
    {
        // ATI answers with a JSON object that holds fwVer.
        using var dongle = new FakeDongle { After = c => c == "ATI" ? ["""{"fwVer":"2.7.9"}"""] : [] };
        using var api = dongle.Start();

        Assert.Equal("2.7.9", api.GetDongleFirmwareVersion().Force());
    }

    [Fact]
    public void Reading_the_firmware_version_while_connected_starts_no_scan()
    {
        using var dongle = new FakeDongle
        {
            After = c => c.StartsWith("AT+GAPCONNECT") ? ["""{268:"0000"}"""]
                : c.StartsWith("AT+ENTERPASSKEY") ? ["""{769:"0000"}"""]
                : c == "ATI" ? ["""{"fwVer":"2.7.9"}"""]
                : [],
        };
        using var api = dongle.Start();
        Assert.True(api.Connect("AA:BB:CC:DD:EE:FF", "123456").IsSuccess);
        using var scan = new Scan(api);

        Assert.Equal("2.7.9", api.GetDongleFirmwareVersion().Force());
        api.SetScanFilter(0x8BD);

        // The test waits for the scan filter command before counting. No scan may start while
        // connected, even with a Scan subscription open.
        dongle.WaitFor("AT+SCANFILTER", 2);
        Assert.Equal(0, dongle.Count("AT+FINDSCANDATA="));
    }

    [Fact]
    public void An_error_reply_fails_the_command_with_its_code_and_message()
    {
        using var dongle = new FakeDongle();
        using var api = dongle.Start();
        dongle.ErrorFor = c => c.StartsWith("AT+SCANFILTER") ? 4 : 0;

        // CommandFailed compares by value: the command text with the ID as four hex digits, the
        // code 4 and the message.
        Assert.Equal(new CommandFailed("AT+SCANFILTER=MFSID=08BD", 4, "failed"), api.SetScanFilter(0x8BD).ForceError());
    }

    [Fact]
    public void Initialization_accepts_a_central_role_already_set()
    {
        // Error 2 on AT+CENTRAL must still leave the API initialised.
        using var dongle = new FakeDongle { ErrorFor = c => c == "AT+CENTRAL" ? 2 : 0 };
        using var api = dongle.Start();

        Assert.True(api.Initialized);
    }
}
