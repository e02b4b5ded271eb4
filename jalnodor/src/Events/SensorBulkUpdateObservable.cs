/*
 * Turns bulk sensor firmware update progress into "sensorBulkUpdate" events. Callers push
 * ProgressInfo into the public subject. The projection built in the constructor converts each one
 * into a one-element batch, with the id and status rendered as strings.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;

namespace jalnodor.Events;

public class SensorBulkUpdateObservable : IObservable<IEnumerable<EventDto>>
{
    public readonly Subject<ProgressInfo> ProgressInfoSubject = new();
    private readonly IObservable<IEnumerable<EventDto>> Implementation;

    public SensorBulkUpdateObservable()
    {
        // The Select is applied separately for each subscriber, so every observer gets its own DTO
        // for each pushed ProgressInfo.
        Implementation = ProgressInfoSubject.Select(
            progressInfo =>
            {
                var taskId = progressInfo.BulkUpdateId.ToString();
                var status = progressInfo.Status.ToString();
                var message = progressInfo.Message;
                return new[]
                {
                    new EventDto(
                        eventName: "sensorBulkUpdate",
                        value: new ProgressInformationDto(taskId, status, message)
                    )
                };
            }
        );
    }

    public IDisposable Subscribe(IObserver<IEnumerable<EventDto>> observer)
    {
        return Implementation.Subscribe(observer);
    }

    private record ProgressInformationDto(
        string taskId,
        string status,
        string message
    );
}
