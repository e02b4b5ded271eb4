/*
 * Exposes the stored application settings over HTTP at /Settings. GET turns the stored Settings
 * into a flat DTO of nullable fields, with enums as member names and the XCP broadcast id as hex
 * text. It then blanks whatever the current license mode may not see. PUT runs the incoming DTO
 * through the same license filter and lays each non-null field over the stored values. It then
 * stores a new Settings object and reconnects Bluetooth only when the Bluetooth settings changed.
 * Two POST routes reset the main window's zoom on its UI thread and switch verbose logging on or
 * off.
 */
using jalnodor.Core.Data;
using jalnodor.Core.License;
using jalnodor.Core.Sensor;
using static jalnodor.Core.Utilities.Logging;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Windows.Threading;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class SettingsController : ControllerBase
{

    /// <summary>
    /// Source of the current Settings; Get reads it and Put replaces it as a whole.
    /// </summary>
    private readonly IMetadataStorage Metadata;
    /// <summary>
    /// Used only by ResetZoom, through the window's Dispatcher.
    /// </summary>
    private readonly MainWindow MainWindow;
    /// <summary>
    /// Its LicenseMode decides which DTO fields are hidden on read and ignored on write.
    /// </summary>
    private readonly LicenseCheck LicenseCheck;
    /// <summary>
    /// Told to reconnect after a Bluetooth change and told when extended logging is toggled.
    /// </summary>
    private readonly SensorAdvertisementClientFacade SensorAdvertisementClientFacade;

    public SettingsController(
        IMetadataStorage metadata, 
        MainWindow mainWindow, 
        LicenseCheck licenseCheck, 
        SensorAdvertisementClientFacade sensorAdvertisementClientFacade)
    {
        this.Metadata = metadata;
        this.MainWindow = mainWindow;
        this.LicenseCheck = licenseCheck;
        this.SensorAdvertisementClientFacade = sensorAdvertisementClientFacade;
    }

    [HttpGet]
    public SettingsDto Get()
    {
        // Uses the same filter as Put, so fields a license mode cannot change come back as null
        // instead of showing the stored values.
        var settingDto = SettingsDto.FromSettings(Metadata.Settings);
        return SettingsDto.LimitBasedOnLicense(settingDto, LicenseCheck);
    }

    [HttpPut]
    public void Put([FromBody] SettingsDto settingsDto)
    {
        // Fields nulled here fall through the ?? operators and null checks below, so a restricted
        // client cannot change them even if it sends them.
        var limitedSettingsDto = SettingsDto.LimitBasedOnLicense(settingsDto, LicenseCheck);
        if (limitedSettingsDto is null) { return; }

        var settings = Metadata.Settings;
        var newCanAdapterSettings = settings.CanAdapterSettings;
        var newSensorMonitorSettings = settings.SensorMonitorSettings;
        var newUserInterfaceSettings = settings.UserInterfaceSettings;
        // A copy, so the reconnect check below compares the stored settings with the new ones.
        var newBluetoothSettings = settings.BluetoothSettings with { };

        // Can adapter settings
        newCanAdapterSettings.Channel = limitedSettingsDto.canChannel ?? newCanAdapterSettings.Channel;
        // As on the line above, a null DTO value keeps the stored one, so a body holding only
        // canBaudRate leaves channel and hardware type as they were.
        newCanAdapterSettings.BaudRate = limitedSettingsDto.canBaudRate ?? newCanAdapterSettings.BaudRate;
        newCanAdapterSettings.HardwareType = limitedSettingsDto.canAdapterType ?? newCanAdapterSettings.HardwareType;
        if (limitedSettingsDto.canAdapterManufacturer is not null)
        {
            // Enum.Parse matches member names case-sensitively and throws ArgumentException for an
            // unknown name, so a bad string fails the request; the same holds for the enum fields
            // below.
            newCanAdapterSettings.Manufacturer = (CanAdapterManufacturerType) Enum.Parse(typeof(CanAdapterManufacturerType), limitedSettingsDto.canAdapterManufacturer);
        }

        // Sensor monitor settings
        newSensorMonitorSettings.OfflineSensorTimeoutInSeconds = limitedSettingsDto.offlineSensorTimeoutInSeconds ?? newSensorMonitorSettings.OfflineSensorTimeoutInSeconds;
        newSensorMonitorSettings.SensorReferencePressureInMillibars = limitedSettingsDto.sensorReferencePressureInMillibars ?? newSensorMonitorSettings.SensorReferencePressureInMillibars;

        // User interface settings
        if (limitedSettingsDto.sensorHeader is not null)
        {
            newUserInterfaceSettings.SensorHeader = (SensorHeader) Enum.Parse(typeof(SensorHeader), limitedSettingsDto.sensorHeader);
        }
        if (limitedSettingsDto.theme is not null)
        {
            newUserInterfaceSettings.Theme = (Theme) Enum.Parse(typeof(Theme), limitedSettingsDto.theme);
        }

        newUserInterfaceSettings.AllowManualPositioning = limitedSettingsDto.allowManualPositioning ?? newUserInterfaceSettings.AllowManualPositioning;
        newUserInterfaceSettings.ShowCompensatedPressure = limitedSettingsDto.showCompensatedPressure ?? newUserInterfaceSettings.ShowCompensatedPressure;
        newUserInterfaceSettings.sensorReferenceTemperature = limitedSettingsDto.sensorReferenceTemperature ?? newUserInterfaceSettings.sensorReferenceTemperature;
        if (limitedSettingsDto.uiStorage is not null)
        {
           // Kept as serialized JSON text; FromSettings parses it back into a node on read.
           newUserInterfaceSettings.UiStorage = limitedSettingsDto.uiStorage.ToJsonString();
        }
        
        if (limitedSettingsDto.carType is not null)
        {
            newUserInterfaceSettings.CarType = (CarType) Enum.Parse(typeof(CarType), limitedSettingsDto.carType);
        }
        if (limitedSettingsDto.pressureUnit is not null)
        {
            newUserInterfaceSettings.PressureUnit = (PressureUnit) Enum.Parse(typeof(PressureUnit), limitedSettingsDto.pressureUnit);
        }
        if (limitedSettingsDto.temperatureUnit is not null)
        {
            newUserInterfaceSettings.TemperatureUnit = (TemperatureUnit) Enum.Parse(typeof(TemperatureUnit), limitedSettingsDto.temperatureUnit);
        }

      
        //Bluetooth settings
        if (limitedSettingsDto.btMode is not null)
        {
            newBluetoothSettings.BluetoothMode = (BluetoothMode) Enum.Parse(typeof(BluetoothMode), limitedSettingsDto.btMode);
        }

        // XCP settings
        if (!string.IsNullOrEmpty(limitedSettingsDto.xcpBroadcastId))
        {
            // Lower-cases the text and strips every leading 'x' and '0', so "0x1A" becomes "1a"
            // and parses as hex to 26. Text made only of zeros trims to empty and fails to parse,
            // and so does a value too large for uint; either way the stored id is kept.
            var propertyText = limitedSettingsDto.xcpBroadcastId.ToLower().TrimStart('x', '0');
            if (propertyText != null && uint.TryParse(propertyText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var broadcastId))
            {
                // Carries over the stored BroadcastTimeout and writes the result onto the settings
                // object just read, which the new Settings below picks up.
                settings.XcpSettings = new XcpSettings { BroadcastId = broadcastId, BroadcastTimeout = settings.XcpSettings.BroadcastTimeout };
            }
        }
        Metadata.Settings = new Settings
        {
            CanAdapterSettings = newCanAdapterSettings,
            SensorMonitorSettings = newSensorMonitorSettings,
            UserInterfaceSettings = newUserInterfaceSettings,
            XcpSettings = settings.XcpSettings,
            BluetoothSettings = newBluetoothSettings
        };

        // Record equality compares the stored Bluetooth settings with the copy edited above, so an
        // omitted or unchanged btMode skips the reconnect.
        if (!settings.BluetoothSettings.Equals(newBluetoothSettings))
        {
             SensorAdvertisementClientFacade.ReconnectBluetoothCommunication();
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs ResetZoom on the window's owning UI thread and blocks the request
    /// until it finishes, because WPF objects may only be touched from that thread.
    /// </summary>
    [HttpPost]
    [Route("resetZoom")]
    public void ResetZoom() 
        => this.MainWindow.Dispatcher.Invoke(this.MainWindow.ResetZoom);


    /// <summary>
    /// The bool binds from the query string: POST /Settings/extendedLogging?enabled=true sets the
    /// shared level switch to Verbose, and false restores DefaultLoggingLevel.
    /// </summary>
    [HttpPost]
    [Route("extendedLogging")]
    public void ExtendedLogging(bool enabled)
    {
        if (enabled)
        {
            LoggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Verbose;
        }
        else
        {
            LoggingLevelSwitch.MinimumLevel = DefaultLoggingLevel;
        }
        // Passes the same flag on to the sensor advertisement client.
        SensorAdvertisementClientFacade.ExtendedLoggingEnabled = enabled;
    }

    /// <summary>
    /// The lower-camel property names become the JSON field names. Every field is nullable, so a
    /// PUT can carry only the values to change.
    /// </summary>
    public record SettingsDto(
        int? offlineSensorTimeoutInSeconds,
        int? sensorReferencePressureInMillibars,
        string? xcpBroadcastId,
        string? canAdapterManufacturer,
        int? canAdapterType,
        int? canChannel,
        int? canBaudRate,
        string? temperatureUnit,
        string? pressureUnit,
        string? carType,
        string? sensorHeader,
        bool? allowManualPositioning,
        string? theme,
        string? btMode,
        bool? showCompensatedPressure,
        double? sensorReferenceTemperature,       
        JsonNode? uiStorage
    )
    {
        public static SettingsDto FromSettings(Settings settings)
        {
            // Writes the broadcast id as lower-case hex with a 0x prefix, so 26 becomes "0x1a",
            // the form Put trims and parses back.
            return new SettingsDto(
                offlineSensorTimeoutInSeconds: settings.SensorMonitorSettings.OfflineSensorTimeoutInSeconds,
                sensorReferencePressureInMillibars: settings.SensorMonitorSettings.SensorReferencePressureInMillibars,
                xcpBroadcastId: "0x" + settings.XcpSettings.BroadcastId.ToString("x"),
                canAdapterManufacturer: settings.CanAdapterSettings.Manufacturer.ToString(),
                canAdapterType: settings.CanAdapterSettings.HardwareType,
                canChannel: settings.CanAdapterSettings.Channel,
                canBaudRate: settings.CanAdapterSettings.BaudRate,
                temperatureUnit: settings.UserInterfaceSettings.TemperatureUnit.ToString(),
                pressureUnit: settings.UserInterfaceSettings.PressureUnit.ToString(),
                carType: settings.UserInterfaceSettings.CarType.ToString(),
                sensorHeader: settings.UserInterfaceSettings.SensorHeader.ToString(),
                allowManualPositioning: settings.UserInterfaceSettings.AllowManualPositioning,
                theme: settings.UserInterfaceSettings.Theme.ToString(),
                btMode: settings.BluetoothSettings.BluetoothMode.ToString(),
                showCompensatedPressure: settings.UserInterfaceSettings.ShowCompensatedPressure,
                sensorReferenceTemperature: settings.UserInterfaceSettings.sensorReferenceTemperature,
                uiStorage: JsonNode.Parse(settings.UserInterfaceSettings.UiStorage)      
            );
        }

        /// <summary>
        /// Trial nulls twelve fields. Dealer nulls ten and still allows
        /// offlineSensorTimeoutInSeconds and sensorHeader. theme, btMode, showCompensatedPressure,
        /// sensorReferenceTemperature and uiStorage pass in every mode, and any other mode returns
        /// the source unchanged.
        /// </summary>
        public static SettingsDto LimitBasedOnLicense(SettingsDto source, LicenseCheck licenseCheck) => licenseCheck.LicenseMode switch
        {
            LicenseMode.Trial => source with
            {
                sensorReferencePressureInMillibars = null,
                xcpBroadcastId = null,
                canAdapterManufacturer = null,
                canAdapterType = null,
                canChannel = null,
                canBaudRate = null,
                temperatureUnit = null,
                pressureUnit = null,
                carType = null,
                allowManualPositioning = null,
                offlineSensorTimeoutInSeconds = null,
                sensorHeader = null
            },
            LicenseMode.Dealer => source with
            {
                sensorReferencePressureInMillibars = null,
                xcpBroadcastId = null,
                canAdapterManufacturer = null,
                canAdapterType = null,
                canChannel = null,
                canBaudRate = null,
                temperatureUnit = null,
                pressureUnit = null,
                carType = null,
                allowManualPositioning = null
            },
            _ => source,
        };
    }
}
