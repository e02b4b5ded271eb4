using System.Net.NetworkInformation;

namespace jalnodor.Core.Sensor.SensorMonitor;

public interface ISensorMonitor
{
    /// <summary>
    /// Every known sensor's reading, again on each change; the current ones on subscribing.
    /// </summary>
    IObservable<IEnumerable<SensorReading>> Readings { get; }
}

public interface ILastReadingRetriever
{
    SensorReading? GetLastReading(PhysicalAddress address);
}
