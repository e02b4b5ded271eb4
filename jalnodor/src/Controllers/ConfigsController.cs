/*
 * Reads and writes the configuration of one sensor, chosen by its address. GET asks
 * SensorConfigProvider for the config and maps it to a SensorConfigDto under the license check.
 * POST first turns a posted DTO into characteristic values, writes them, and then answers with a
 * fresh GET. factoryReset restores variant defaults and answers the same way. Any failure sets
 * status 500 and returns an ErrorDto in place of the config.
 */
using jalnodor.Configs.Sensor;
using jalnodor.Core.Sensor.SensorConfig;
using Microsoft.AspNetCore.Mvc;
using static jalnodor.Core.Sensor.SensorConfig.SensorConfigProvider;

namespace jalnodor.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class ConfigsController : ControllerBase
    {
        private readonly SensorConfigProvider SensorConfigProvider;
        private readonly Core.License.LicenseCheck LicenseCheck;

        public ConfigsController(SensorConfigProvider sensorConfigProvider, Core.License.LicenseCheck licenseCheck)
        {
            SensorConfigProvider = sensorConfigProvider;
            LicenseCheck = licenseCheck;
        }

        [HttpGet]
        public async Task<object> Get(ulong address, CancellationToken cancellationToken)
        {
            var sensorConfig = await SensorConfigProvider.GetSensorConfig(address, cancellationToken);
            var sensorConfigDto = sensorConfig.Bind(x => SensorConfigDto.FromSensorConfig(x, LicenseCheck));

            if (!sensorConfigDto.IsSuccess)
            {
                // The SetStatusAndGetErrorDto overload used is picked at compile time by the
                // static type of the error.
                return SetStatusAndGetErrorDto(500, sensorConfigDto.ForceError());
            }

            return sensorConfigDto.Force();
        }

        [HttpPost]
        public async Task<object> Post(ulong address, [FromBody] SensorConfigDto sensorConfigDto, CancellationToken cancellationToken)
        {
            // Conversion does not use the address; if it fails, its error value is dropped and the
            // caller sees InvalidCharacteristicFormat.
            var characteristicValuesOrError = SensorConfigDto.CreateCharacteristicValues(sensorConfigDto, LicenseCheck);

            // The token is disposed only when the method returns, so it spans the write and the
            // follow-up Get.
            using var _ = SensorConfigProvider.BluetoothClientWrapper.MakeDisconnectToken(address);
            return await characteristicValuesOrError.Either(
                async valuesToChange =>
                {
                    var result = await SensorConfigProvider.SetSensorConfig(address, valuesToChange, cancellationToken);
                    if (result.IsSuccess)
                    {
                        // The response is a new read, not the posted DTO, so a failing re-read
                        // returns 500 even though the write succeeded.
                        return await Get(address, cancellationToken);
                    }
                    return SetStatusAndGetErrorDto(500, result.ForceError());
                },
                _ => Task.FromResult<object>(SetStatusAndGetErrorDto(500, ErrorType.InvalidCharacteristicFormat))
           );
        }

        [HttpPost("factoryReset")]
        public async Task<object> VariantReset(ulong address, CancellationToken cancellationToken)
        {
            var result = await SensorConfigProvider.ResetToVariantDefaults(address, cancellationToken);
            if (result.IsSuccess)
            {
                return await Get(address, cancellationToken);
            }
            return SetStatusAndGetErrorDto(500, result.ForceError());
        }


        /// <summary>
        /// These three overloads differ only in the error they wrap; the status has to be set on
        /// Response because the returned ErrorDto carries no status of its own.
        /// </summary>
        private ErrorDto SetStatusAndGetErrorDto(int statusCode, ErrorType errorType)
        {
            Response.StatusCode = statusCode;
            return ErrorDto.FromErrorType(errorType);
        }

        private ErrorDto SetStatusAndGetErrorDto(int statusCode, SetSensorConfigError errorType)
        {
            Response.StatusCode = statusCode;
            return ErrorDto.FromErrorType(errorType);
        }

        private ErrorDto SetStatusAndGetErrorDto(int statusCode, string error)
        {
            Response.StatusCode = statusCode;
            return new ErrorDto(error);
        }
    }
}
