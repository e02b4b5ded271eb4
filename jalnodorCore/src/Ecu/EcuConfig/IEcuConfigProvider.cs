using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;

namespace jalnodor.Core.Ecu.EcuConfig;

public interface IEcuConfigProvider
{
    Task<Result<EcuConfig, ErrorType>> GetEcuConfig(Location location, ConfigValueSource source);

    /// <summary>
    /// The variant whose classifying defaults the ECU's last read configuration has; null before a read.
    /// </summary>
    VariantName? TryGetCachedVariantName(Location location);

    Task<Result<Unit, SetEcuConfigError>> SetEcuConfig(Location location, FirmwareVersion firmwareVersion, EcuConfig config,
        bool checkSecurityCodes);

    Task<Result<Unit, string>> ResetToVariantDefaults(Location location);

    public abstract record SetEcuConfigError
    {
        /// <summary>
        /// While security codes are checked, an ECU keeps its manufacturer and series id.
        /// </summary>
        public sealed record ChangingManufacturerIdAndSeriesIdIsNotAllowed : SetEcuConfigError;

        public sealed record WriteConfigError(ErrorType Error) : SetEcuConfigError;
    }
}
