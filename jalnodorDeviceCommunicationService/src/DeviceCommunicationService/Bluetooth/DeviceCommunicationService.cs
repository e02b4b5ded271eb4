/*
 * Adapts the Bluetooth library's logging to Serilog, and reads or writes GATT characteristics on a
 * remote device looked up by UUID string. SerilogBf1Logger.Make returns a DelegateBf1Logger whose
 * two delegates format each message and forward it to the static Serilog logger with a "BLE:"
 * prefix. GeneralProfile searches the services of the device it was built with for
 * characteristics. Each read goes through one helper that copies the UUID, bytes and properties
 * into an immutable Characteristic record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using caldatix.Common.IO.Bluetooth.Exceptions;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Ble.Gatt.Profiles;
using caldatix.Common.Utilities.Logging;

namespace jalnodor.DeviceCommunicationService.Bluetooth
{
    public static class SerilogBf1Logger
    {
        public static ILogger Make()
        {
            return new DelegateBf1Logger
            {
                LogDelegate = (level, format, args) =>
                {
                    string msg;
                    // If the format string does not fit the arguments, string.Format throws and
                    // the raw format is logged instead, so a malformed message never escapes from
                    // the logging call.
                    try { msg = string.Format(format, args); } catch { msg = format; }
                    switch (level)
                    {
                        // Trace maps to Serilog's Verbose and Critical to Fatal, because Serilog
                        // has no levels by those names; any other level falls back to Debug.
                        case LogLevel.Trace: Serilog.Log.Verbose("BLE: {Message}", msg); break;
                        case LogLevel.Debug: Serilog.Log.Debug("BLE: {Message}", msg); break;
                        case LogLevel.Information: Serilog.Log.Information("BLE: {Message}", msg); break;
                        case LogLevel.Warning: Serilog.Log.Warning("BLE: {Message}", msg); break;
                        case LogLevel.Error: Serilog.Log.Error("BLE: {Message}", msg); break;
                        case LogLevel.Critical: Serilog.Log.Fatal("BLE: {Message}", msg); break;
                        default: Serilog.Log.Debug("BLE: {Message}", msg); break;
                    }
                },
                LogExceptionDelegate = (level, exn, format, args) =>
                {
                    string msg;
                    try { msg = string.Format(format, args); } catch { msg = format; }
                    switch (level)
                    {
                        case LogLevel.Trace: Serilog.Log.Verbose(exn, "BLE: {Message}", msg); break;
                        case LogLevel.Debug: Serilog.Log.Debug(exn, "BLE: {Message}", msg); break;
                        case LogLevel.Information: Serilog.Log.Information(exn, "BLE: {Message}", msg); break;
                        case LogLevel.Warning: Serilog.Log.Warning(exn, "BLE: {Message}", msg); break;
                        case LogLevel.Error: Serilog.Log.Error(exn, "BLE: {Message}", msg); break;
                        case LogLevel.Critical: Serilog.Log.Fatal(exn, "BLE: {Message}", msg); break;
                        default: Serilog.Log.Debug(exn, "BLE: {Message}", msg); break;
                    }
                }
            };
        }
    }
}

namespace jalnodor.DeviceCommunicationService.Bluetooth.Gatt
{
    public class GeneralProfile : ProfileBase
    {
        public readonly IRemoteDevice Device;

        public GeneralProfile(IRemoteDevice device)
        {
            Device = device;
        }

        public async Task<Characteristic?> TryGetRawValue(string characteristicUuid)
        {
            // Guid.Parse throws a FormatException on a malformed UUID string, before any service
            // is searched.
            var uuid = Guid.Parse(characteristicUuid);
            // Select is lazy, so services are scanned in order and the scan stops at the first
            // service holding the UUID; a duplicate UUID in a later service is never read.
            var characteristic = Device.Services
                .Select(s => s.Characteristics.FirstOrDefault(x => x.Uuid == uuid))
                .FirstOrDefault(c => c != null);

            // A missing characteristic gives null here, while SetValue throws for the same case.
            if (characteristic == null)
                return null;

            return await Read(characteristic);
        }

        /// <summary>
        /// As an async iterator, this method runs the parse, the lookup and the not-found exception
        /// only when enumeration begins, not when it is called.
        /// </summary>
        public async IAsyncEnumerable<Characteristic> GetAllValues(string serviceUuid, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var uuid = Guid.Parse(serviceUuid);
            var service = Device.Services.FirstOrDefault(s => s.Uuid == uuid);
            if (service == null)
                throw new GattUuidNotFoundException($"The service was not found for the service uuid = {serviceUuid}.");

            // Characteristics without the Read property are skipped rather than failing the
            // enumeration.
            var characteristics = service.Characteristics.Where(c => c.Properties.HasFlag(CharacteristicProperties.Read));

            foreach (var characteristic in characteristics)
            {
                // The token is checked only between reads and is not passed to ReadValue, so a
                // read already in progress finishes before cancellation takes effect.
                cancellationToken.ThrowIfCancellationRequested();
                yield return await Read(characteristic);
            }
        }

        public async Task SetValue(string characteristicUuid, byte[] value)
        {
            var uuid = Guid.Parse(characteristicUuid);
            var characteristic = Device.Services
                .Select(s => s.Characteristics.FirstOrDefault(x => x.Uuid == uuid))
                .FirstOrDefault(c => c != null);

            if (characteristic == null)
                throw new GattUuidNotFoundException($"The characteristic was not found for the characteristic uuid = {characteristicUuid}.");

            await characteristic.WriteValue(value);
        }

        private static async Task<Characteristic> Read(ICharacteristic characteristic)
        {
            var result = await characteristic.ReadValue();
            return new Characteristic(characteristic.Uuid, result, characteristic.Properties);
        }

        /// <summary>
        /// Record equality compares Value by array reference, so two records holding equal bytes in
        /// different arrays are not equal.
        /// </summary>
        public record Characteristic(Guid Guid, byte[] Value, CharacteristicProperties Properties);
    }
}
