/*
 * Pushes values to every subscriber, and completing or failing does not end the stream. Later
 * OnNext calls still reach the same observers, and none are dropped. Subscribers live in an
 * immutable array that is swapped atomically. Each broadcast loops over a snapshot, so subscribing
 * or disposing during delivery only affects later calls. If an observer throws, the exception
 * reaches the caller and the remaining observers are skipped.
 */
#pragma warning disable VSTHRD010

using System;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace jalnodor.Core.Utilities;

public class ForgivingSubject<T> : ISubject<T>
{
    private ImmutableArray<IObserver<T>> Observers = ImmutableArray<IObserver<T>>.Empty;

    public void OnCompleted()
    {
        var observersCopy = Observers;
        foreach (var observer in observersCopy)
            observer.OnCompleted();
    }

    public void OnError(Exception error)
    {
        var observersCopy = Observers;
        foreach (var observer in observersCopy)
            observer.OnError(error);
    }

    public void OnNext(T value)
    {
        var observersCopy = Observers;
        foreach (var observer in observersCopy)
            observer.OnNext(value);
    }

    public IDisposable Subscribe(IObserver<T> observer)
    {
        // Subscribing the same observer twice delivers each value to it twice. Each disposal
        // removes one entry.
        ImmutableInterlocked.Update(ref Observers, observers => observers.Add(observer));
        return Disposable.Create(() => ImmutableInterlocked.Update(ref Observers, observers => observers.Remove(observer)));
    }
}
