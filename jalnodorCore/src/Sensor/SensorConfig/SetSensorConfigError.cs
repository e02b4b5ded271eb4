namespace jalnodor.Core.Sensor.SensorConfig;

public abstract record SetSensorConfigError
{
    public sealed record CannotWriteToOfflineSensor : SetSensorConfigError;

    public sealed record SensorIsNotClaimed : SetSensorConfigError;

    /// <summary>
    /// While security codes are checked, a sensor keeps its manufacturer and series id.
    /// </summary>
    public sealed record ChangingManufacturerIdAndSeriesIdIsNotAllowed : SetSensorConfigError;

    /// <summary>
    /// A changed value of a characteristic the data pack does not let write.
    /// </summary>
    public sealed record SensorConfigIsNotAllowedToWrite : SetSensorConfigError;

    public sealed record WriteConfigError(ErrorType Error) : SetSensorConfigError;
}
