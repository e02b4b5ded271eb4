/*
 * Streams live system events to a client as server-sent events. The main constructor builds one
 * observable per event source and merges them into a single stream of event batches. GET
 * subscribes to that stream for the lifetime of the request and writes each non-empty batch as one
 * JSON "data:" frame, with null values omitted. The returned task completes when the stream
 * completes or fails, or when the client disconnects.
 */
using System.Net.NetworkInformation;
using jalnodor.Core.Data;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Ecu.EcuFirmwareUpdate;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;
using jalnodor.Events;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive.Linq;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Console = System.Console;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class EventsController : ControllerBase
{
    #region dependencies

    private readonly IObservable<IEnumerable<EventDto>> EventsObservable;

    /// <summary>
    /// This attribute makes the dependency injection container pick this constructor over the
    /// single-argument one used by tests.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public EventsController(ClaimingService claimingService,
        IMetadataStorage metadataStorage,
        ISensorMonitor sensorMonitor,
        IEcuMonitor ecuMonitor,
        ISensorConfigurationSyncMonitor sensorSyncMonitor,
        IEcuConfigurationSyncMonitor ecuSyncMonitor,
        SetDiffer<SensorDto, string> sensorDiffer,
        SetDiffer<EcuDto, string> ecuDiffer,
        SetDiffer<EcuSensorDto, string> ecuSensorDiffer,
        EcuClientFacade ecuClientFacade,
        SensorAdvertisementClientFacade sensorAdvertisementClientFacade,
        IEcuOverXcpUpdate xcpUpdate,
        LicenseCheck licenseCheck,
        SensorUpdateObservable sensorUpdateObservable,
        SensorBulkUpdateObservable sensorBulkUpdateObservable,
        HandheldUpdateProgressObservable handheldUpdateProgressObservable)
    {
        // Each source yields batches of events. The first seven are built from the injected
        // monitors and services, and the last three are injected observables used as they are.
        IObservable<IEnumerable<EventDto>>[] events =
        {
            CommunicationsObservable.MakeCommunicationsStateObservable(ecuClientFacade, sensorAdvertisementClientFacade),
            SensorEventsObservable.Make(sensorMonitor, claimingService, metadataStorage, sensorDiffer, licenseCheck),
            EcuEventsObservable.Make(ecuMonitor, ecuDiffer),
            EcuSensorEventsObservable.Make(ecuMonitor, ecuSensorDiffer, licenseCheck),
            SyncStateObservable.MakeSensorSyncStateObservable(sensorSyncMonitor),
            SyncStateObservable.MakeEcuSyncStateObservable(ecuSyncMonitor),
            EcuUpdateObservable.MakeEcuUpdateObservable(xcpUpdate),
            sensorUpdateObservable,
            sensorBulkUpdateObservable,
            handheldUpdateProgressObservable,
        };

        // Merge interleaves batches from all sources in arrival order. The merged stream completes
        // only after every source completes, and it fails as soon as any one source fails.
        this.EventsObservable = events.Merge();
    }

    #endregion

    #region test

    /// <summary>
    /// Takes a ready-made stream and skips merging the injected sources.
    /// </summary>
    public EventsController(IObservable<IEnumerable<EventDto>> eventsObservable)
    {
        EventsObservable = eventsObservable;
    }
    
    #endregion

    private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
    };

    [HttpGet]
    public Task Get()
    {
        // Server-sent events need this media type so the client reads the body as an ongoing
        // stream.
        Response.Headers.Add("Content-Type", "text/event-stream");
        
        // The returned task keeps the response open until the event stream completes or fails, or
        // the client leaves.
        var tcs = new TaskCompletionSource();

        EventsObservable.SubscribeSafe(events =>
        {
             // Empty batches are skipped, so no frame carries an empty JSON array.
             if (events.Any() == false)
             {
                 return;
             }

             var data = JsonConvert.SerializeObject(events, settings);
             // A frame is the data field followed by a blank line. For example, data:[{...}]
             // followed by two newlines tells the client that the event is complete.
             string payload = "data:" + data + "\n\n";
             // Each batch is written and flushed before the next, and any other failure ends the
             // stream through the error callback. Cancellation from a disconnecting client is
             // swallowed here and does not surface from the callback.
             try
             {
                 Response.WriteAsync(payload, HttpContext.RequestAborted).GetAwaiter().GetResult();
                 Response.Body.FlushAsync().GetAwaiter().GetResult();
             }
             catch (Exception e) when (e is TaskCanceledException or OperationCanceledException)
             {
             }
        }, e =>
        {
            // TrySet is used because the abort registration may already have completed the task.
            tcs.TrySetException(e);
        }, () =>
        {
            tcs.TrySetResult();
        }, HttpContext.RequestAborted);
        // A client that leaves ends the subscription without a callback, so the response ends here.
        HttpContext.RequestAborted.Register(() => tcs.TrySetResult());

        return tcs.Task;
    }
}
