/*
 * Converts firmware-update progress reports, pushed through a public subject, into
 * "firmwareUpdateProgress" event batches. Each status maps to a fixed array of payloads. Only
 * Writing carries the reported percentage, and Completed yields two events: Finished, then
 * CloseForm. An unrecognised status throws inside the selector, which Rx delivers to subscribers
 * as OnError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using jalnodor.Core;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;

namespace jalnodor.Events;

public class SensorUpdateObservable : IObservable<IEnumerable<EventDto>>
{
    /// <summary>
    /// Payload of each progress event: percentage, UI-facing status and an optional message.
    /// </summary>
    private record ProgressInformationDto(
        uint percentage, IProgress.ProgressStatus status, string? message);
    
    private readonly IObservable<IEnumerable<EventDto>> Implementation;

    /// <summary>
    /// Producers call OnNext here. The subject is hot, so subscribers only receive reports pushed
    /// after they subscribe.
    /// </summary>
    public readonly Subject<ProgressInfo> ProgressInfoSubject = new();

    public SensorUpdateObservable()
    {
        Implementation = ProgressInfoSubject.Select(progressInfo =>
        {
            ProgressInformationDto[] progressInformationDto = progressInfo.Status switch
            {
                UpdateStatus.Starting =>
                [
                    new ProgressInformationDto(
                        0, IProgress.ProgressStatus.Started, null),
                ],
                UpdateStatus.Reading =>
                [
                    new ProgressInformationDto(
                        0, IProgress.ProgressStatus.Ongoing, "Reading characteristics"),
                ],
                UpdateStatus.Writing =>
                [
                    new ProgressInformationDto(
                        progressInfo.Percentage, IProgress.ProgressStatus.Ongoing,
                        progressInfo.Message),
                ],
                UpdateStatus.Validating =>
                [
                    new ProgressInformationDto(
                        0, IProgress.ProgressStatus.Validation, "Writing characteristics"),
                ],
                UpdateStatus.Completed =>
                [
                    new ProgressInformationDto(
                        0, IProgress.ProgressStatus.Finished, progressInfo.Message),
                    new ProgressInformationDto(
                        0, IProgress.ProgressStatus.CloseForm, null),
                ],
                UpdateStatus.Error =>
                [
                    new ProgressInformationDto(
                        0, IProgress.ProgressStatus.CloseForm, null),
                ],
                _ => throw new ArgumentOutOfRangeException()
            };

            return progressInformationDto
                .Select(dto => new EventDto("firmwareUpdateProgress", dto));
        });
    }

    /// <summary>
    /// Each subscriber gets its own Select pipeline on the shared subject.
    /// </summary>
    public IDisposable Subscribe(IObserver<IEnumerable<EventDto>> observer) =>
        Implementation.Subscribe(observer);
}
