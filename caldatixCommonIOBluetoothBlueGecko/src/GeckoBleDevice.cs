/*
 * Wraps a remote BLE device to drive an over-the-air firmware update through two characteristics
 * of one GATT service. Initialise must run first: it discovers services and characteristics only
 * when none are cached, then finds the control and data characteristics by fixed UUIDs and stores
 * them. OtaBegin, OtaEnd and OtaClose each write a single command byte to the control
 * characteristic, while OtaUpload writes the raw chunk bytes to the data characteristic. The two
 * characteristic fields are the shared state, and IsOtaModeActive reports whether both were found.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Exceptions;
using caldatix.Common.Utilities.Logging;


namespace caldatix.Common.IO.Bluetooth.BlueGecko
{
    public class GeckoBleDevice : IGeckoBleDevice
    {
        private const string OtaServiceUuid = "1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0";
        private const string OtaControlAttributeUuid = "F7BF3564-FB6D-4E53-88A4-5E37E0326063";
        private const string OtaDataAttributeUuid = "984227F3-34FC-4045-A5D0-2C581F81A153";

        /// <summary>
        /// Command bytes, each written alone as a one-byte payload to the control characteristic.
        /// </summary>
        private const byte InitiateOta = 0x00;
        private const byte UploadComplete = 0x03;
        private const byte CloseConnection = 0x04;

        private readonly ILogger _logger;

        private readonly IRemoteDevice _device;
        /// <summary>
        /// Both characteristic fields are set only by Initialise and stay null until then, or when
        /// their UUID is absent from the service.
        /// </summary>
        private ICharacteristic _otaControlAttributeCharacteristic;
        private ICharacteristic _otaDataAttributeCharacteristic;


        public GeckoBleDevice(IRemoteDevice device, ILogger logger)
        {
            _logger = logger.CreateSectionLogger(nameof(GeckoBleDevice));
            _device = device;
        }


        /// <summary>
        /// True only after Initialise found both characteristics; the control characteristic alone
        /// is not enough.
        /// </summary>
        public bool IsOtaModeActive => _otaControlAttributeCharacteristic != null && _otaDataAttributeCharacteristic != null;


        public async Task Initialise()
        {
            _logger.Info("Initialising...");

            // Discovery runs only when the service list is empty, so services already cached on
            // the device are not queried again.
            if (!_device.Services.Any())
            {
                _logger.Info("Discovering services");
                await _device.DiscoverServices();
            }

            // SingleOrDefault yields null when no service matches and throws if more than one
            // does.
            var otaService = _device.Services.SingleOrDefault(x => x.Uuid == Guid.Parse(OtaServiceUuid));
            if (otaService == null)
            {
                throw new GattUuidNotFoundException("Blue Gecko OTA service not found on the device.");
            }

            // A null list is treated the same as an empty one, and both trigger characteristic
            // discovery.
            if (otaService.Characteristics == null || !otaService.Characteristics.Any())
            {
                _logger.Trace($"Discovering characteristics for the OTA service UUID: {OtaServiceUuid}");
                await otaService.DiscoverCharacteristics();
            }

            _logger.Trace($"Characteristics found: {otaService.Characteristics.Count}");
            foreach (var characteristic in otaService.Characteristics)
            {
                _logger.Trace($"UUID: {characteristic.Uuid}");
            }

            _otaControlAttributeCharacteristic = otaService.Characteristics.SingleOrDefault(x => x.Uuid == Guid.Parse(OtaControlAttributeUuid));
            _otaDataAttributeCharacteristic = otaService.Characteristics.SingleOrDefault(x => x.Uuid == Guid.Parse(OtaDataAttributeUuid));

            _logger.Trace("OTA mode " + (IsOtaModeActive ? "active" : "not active"));

            // Only a missing control characteristic is fatal; a missing data characteristic leaves
            // IsOtaModeActive false and Initialise returns normally.
            if (_otaControlAttributeCharacteristic == null)
            {
                throw new GattUuidNotFoundException("OTA Control attribute not found on the device.");
            }
        }


        public async Task OtaBegin()
        {
            _logger.Trace("Writing OTA Begin command");
            await WriteCommand(InitiateOta);
        }


        public async Task OtaUpload(byte[] chunk)
        {
            _logger.Trace($"Writing data chunk ({chunk.Length} bytes)");
            await WriteData(chunk);
        }


        public async Task OtaEnd()
        {
            _logger.Trace("Writing OTA End command");
            await WriteCommand(UploadComplete);
        }


        public async Task OtaClose()
        {
            _logger.Trace("Writing OTA Close command");
            await WriteCommand(CloseConnection);
        }


        private async Task WriteCommand(byte command)
        {
            // Commands issued before Initialise, or with no control characteristic, are skipped
            // without error.
            if (_otaControlAttributeCharacteristic == null)
            {
                return;
            }

            await _otaControlAttributeCharacteristic.WriteValue([command]);
        }


        private async Task WriteData(byte[] data)
        {
            // Requires Initialise to have found the data characteristic; unlike WriteCommand there
            // is no skip path here.
            await _otaDataAttributeCharacteristic.WriteValue(data);
        }
    }
}
