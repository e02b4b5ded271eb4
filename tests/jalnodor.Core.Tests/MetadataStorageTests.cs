using jalnodor.Core.Data;

namespace jalnodor.Core.Tests;

public class MetadataStorageTests
{
    [Fact]
    public void Settings_AreStoredOnlyWhenSet_AndSurviveAReopen()
    {
        using (var storage = new MetadataStorageLite())
        {
            var settings = storage.Settings;
            settings.XcpSettings = new XcpSettings { BroadcastId = 0x80000710, BroadcastTimeout = 500 };
            settings.BluetoothSettings = new BluetoothSettings { BluetoothMode = BluetoothMode.Dongle };
            settings.CanAdapterSettings.Manufacturer = CanAdapterManufacturerType.Vector;
            settings.UserInterfaceSettings.UiStorage = """{"tab":2}""";
            storage.Settings = settings;

            storage.Settings.UserInterfaceSettings.UiStorage = "changed on a copy only";
        }

        using var reopened = new MetadataStorageLite();
        var read = reopened.Settings;
        Assert.Equal(0x80000710u, read.XcpSettings.BroadcastId);
        Assert.Equal(500, read.XcpSettings.BroadcastTimeout);
        Assert.Equal(new BluetoothSettings { BluetoothMode = BluetoothMode.Dongle }, read.BluetoothSettings);
        Assert.Equal(CanAdapterManufacturerType.Vector, read.CanAdapterSettings.Manufacturer);
        Assert.Equal("""{"tab":2}""", read.UserInterfaceSettings.UiStorage);
    }
}
