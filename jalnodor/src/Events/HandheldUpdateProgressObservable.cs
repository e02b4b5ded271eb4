/*
 * Publishes handheld update progress as event batches. Callers report progress, errors or
 * completion, and each report goes through a subject as a one-element batch. Subscribers receive
 * these wrapped as "handheldUpdateProgress" events. LastProgress keeps the latest percentage so
 * that a later Error can report it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using static jalnodor.Core.IProgress;

namespace jalnodor.Events;

public class HandheldUpdateProgressObservable : IObservable<IEnumerable<EventDto>>
{
    public class HandheldEventDto
    {
        public int Percentage { get; set; }
        public ProgressStatus Status { get; set; }
        public string? Message { get; set; }
    }

    private readonly Subject<IEnumerable<HandheldEventDto>> Subject = new();
    /// <summary>
    /// Holds the last reported percentage. After ProgressChanged(40), an Error reports 40, until
    /// Reset or another ProgressChanged replaces it.
    /// </summary>
    private int LastProgress = 0;

    public IDisposable Subscribe(IObserver<IEnumerable<EventDto>> observer)
    {
        // The subject does not replay, so a subscriber only sees reports pushed after it
        // subscribes.
        return Subject.Select(
            x => x.Select(
                dto => new EventDto("handheldUpdateProgress", dto)
            )
        ).Subscribe(observer);
    }

    public void Done()
    {
        Subject.OnNext(new[]{new HandheldEventDto
        {
            // Completion reports 0, not the last percentage.
            Percentage = 0,
            Status = ProgressStatus.Done,
            Message = ""
        }});
    }

    public void Error(string message)
    {
        Subject.OnNext(new[]{new HandheldEventDto
        {
            Percentage = LastProgress,
            Status = ProgressStatus.Error,
            Message = message,
        }});
    }

    public void ProgressChanged(int progress)
    {
        LastProgress = progress;
        Subject.OnNext(new[]{new HandheldEventDto
        {
            Percentage = LastProgress,
            Status = ProgressStatus.Ongoing,
        }});
    }

    public void Reset()
    {
        // Emits nothing; it only clears the percentage a following Error would report.
        LastProgress = 0;
    }
}
