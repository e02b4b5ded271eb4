/*
 * Turns one ECU's monitored state into a flat object with lowercase property names and nested flag
 * records. FromEcuState builds the first full copy. Apply then updates it in place: each
 * ObjectDifference names a property and a new value, which reflection writes into that property.
 * The CAN and ECU error groups, and a set of warning flags, are positional boolean records.
 */
using System.Reflection;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.Utilities;

namespace jalnodor.Events {
    public class EcuDto {
        /// <summary>
        /// Only location is required, so every instance names its ECU. The other properties are
        /// nullable and may stay unset.
        /// </summary>
        public required string location { get; init; }
        public string? firmwareVersion { get; set; }
        public long? lastTimestamp { get; set; }
        public bool? connected { get; set; }
        public CanErrorDto? canErrors { get; set; }
        public EcuErrorDto? ecuErrors { get; set; }
        public bool? firmwareUpdateAvailable { get; set; }

        /// <summary>
        /// Builds a complete snapshot. Later changes are patched onto it through Apply.
        /// </summary>
        public static EcuDto FromEcuState(EcuMonitor.EcuState ecuState) {
            // firmwareVersion and lastTimestamp are null when the source has no value;
            // lastTimestamp is in Unix milliseconds. connected is true only for the Connected
            // status.
            return new EcuDto {
                                  location = ecuState.Location.AsString,
                                  firmwareVersion = ecuState.FirmwareVersion?.CurValue,
                                  lastTimestamp = ecuState.LastSeenTimestamp?.ToUnixTimeMilliseconds(),
                                  connected = ecuState.ConnectionStatus == Core.ConnectionStatus.Connected,
                                  canErrors = new CanErrorDto(ecuState.CanError.Error,
                                                              ecuState.CanError.CfgcntlRxTimeout,
                                                              ecuState.CanError.TimestampRxTimeout,
                                                              ecuState.CanError.AtmPressRxTimeout,
                                                              ecuState.CanError.VehSpeedRxTimeout),
                                  ecuErrors = new EcuErrorDto(ecuState.EcuError.Error,
                                                              ecuState.EcuError.HighTemperature,
                                                              ecuState.EcuError.HighVoltage,
                                                              ecuState.EcuError.LowVoltage),
                                  firmwareUpdateAvailable = ecuState.FirmwareUpdateAvailable,
                              };
        }

        /// <summary>
        /// The member must be a PropertyInfo, or the cast throws InvalidCastException. The value
        /// must also fit that property's type, or SetValue throws. For example, a difference of
        /// (connected, false) sets connected to false.
        /// </summary>
        public void Apply(ObjectDifference difference) {
            var (member, value) = difference;

            ((PropertyInfo)member).SetValue(this, value);
        }

        public void Apply(IEnumerable<ObjectDifference> differences) {
            // Differences are applied in order, so a later one for the same member wins.
            foreach (var difference in differences) {
                this.Apply(difference);
            }
        }
    }

    /// <summary>
    /// These records are positional, so the order of arguments matters. FromEcuState passes the
    /// overall error flag first and then the specific conditions in declaration order.
    /// </summary>
    public record EcuErrorDto(bool error, bool highTemperature, bool highVoltage, bool lowVoltage);

    public record CanErrorDto(bool error,
                              bool cfgcntlRxTimeout,
                              bool timestampRxTimeout,
                              bool atmPressRxTimeout,
                              bool vehSpeedRxTimeout);

    public record WarningFlagsDto(bool warning,
                                  bool highTemp,
                                  bool underPressureHard,
                                  bool underPressureSoft,
                                  bool gasLoss,
                                  bool runFlat);
}
