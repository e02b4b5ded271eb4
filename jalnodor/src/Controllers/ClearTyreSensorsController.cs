/*
 * Provides one POST endpoint that clears tyre sensor state held by the injected
 * SensorStateMonitor, either only the offline sensors or all of them, as the request body chooses.
 */
using jalnodor.Core.Sensor.SensorMonitor;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class ClearTyreSensorsController : ControllerBase
{
    private readonly SensorStateMonitor SensorStateMonitor;

    public ClearTyreSensorsController(SensorStateMonitor sensorStateMonitor)
    {
        SensorStateMonitor = sensorStateMonitor;
    }

    public record ClearTyreSensorsBody(bool onlyOffline);

    [HttpPost]
    public void Post([FromBody] ClearTyreSensorsBody body)
    {
        // When onlyOffline is false, every sensor is cleared.
        if (body.onlyOffline)
        {
            SensorStateMonitor.ClearOfflineSensors();
        }
        else
        {
            SensorStateMonitor.ClearAllSensors();
        }
    }
}
