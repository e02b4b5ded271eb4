/*
 * Adds Rx helpers. RetryWithWindow resubscribes to a failing source a limited number of times per
 * time window, optionally after a delay. SubscribeSafe wraps the three callbacks so that after the
 * first terminal event, or an onNext that throws, no further callbacks run. Exceptions thrown by
 * onError or onCompleted are swallowed.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace jalnodor.Core.Utilities
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// With maxRetries 3 and a one-minute window, a fourth error inside the minute is passed
        /// on. An error after the minute has elapsed resets the count and the window start instead.
        /// </summary>
        public static IObservable<T> RetryWithWindow<T>(
            this IObservable<T> input,
            int maxRetries,
            TimeSpan windowSize,
            TimeSpan? reconnectionDelay = null,
            IScheduler scheduler = null)
        {
            return Observable.Create<T>(
                observer =>
                {
                    var schedulerToUse = scheduler ?? Scheduler.Default;
                    var windowStart = schedulerToUse.Now;
                    var remainingRetries = maxRetries;
                    // Each new assignment disposes the previous inner subscription. After the
                    // returned token is disposed, SerialDisposable disposes any later assignment
                    // at once, so a delayed resubscription that fires afterwards is torn down
                    // immediately.
                    var token = new SerialDisposable();

                    bool InWindow()
                    {
                        return schedulerToUse.Now - windowStart < windowSize;
                    }

                    void ResetWindow()
                    {
                        remainingRetries = maxRetries;
                        windowStart = schedulerToUse.Now;
                    }

                    void Subscribe()
                    {
                        token.Disposable = input.Subscribe(
                            observer.OnNext,
                            e =>
                            {
                                // An error outside the window starts a fresh window and
                                // resubscribes at once. It uses up no retry and ignores
                                // reconnectionDelay.
                                if (!InWindow())
                                {
                                    ResetWindow();
                                    Subscribe();
                                    return;
                                }

                                // With maxRetries at zero or below, the first error inside a
                                // window is forwarded.
                                if (remainingRetries <= 0)
                                {
                                    observer.OnError(e);
                                    return;
                                }

                                remainingRetries--;

                                if (!reconnectionDelay.HasValue)
                                {
                                    Subscribe();
                                    return;
                                }

                                // The resubscription is scheduled for the absolute time Now plus
                                // the delay on the chosen scheduler.
                                schedulerToUse.Schedule(
                                    schedulerToUse.Now + reconnectionDelay.Value,
                                    () => Subscribe());
                            },
                            observer.OnCompleted);
                    }

                    Subscribe();
                    return token;
                });
        }

        /// <summary>
        /// The shared done flag makes the observer terminal. An exception from onNext is routed to
        /// onError and later notifications are ignored. The flag is set before the terminal
        /// callbacks run, so a re-entrant call is ignored.
        /// </summary>
        private static IObserver<T> MakeSafeObserver<T>(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            bool done = false;
            return Observer.Create<T>(x =>
            {
                if (done) return;
                try {
                    onNext(x);
                } catch (Exception ex){
                    done = true;
                    onError(ex);
                }
            }, e => {
                if (done) return;
                done = true;
                try {
                    onError(e);
                } catch { }
            }, () => { 
                if (done) return;
                done = true;
                try {
                    onCompleted();
                } catch { }
            });
        }

        public static IDisposable SubscribeSafe<T>(this IObservable<T> observable, Action<T> onNext, Action<Exception> onError, Action onCompleted) {
            return observable.Subscribe(MakeSafeObserver(onNext, onError, onCompleted));
        }
        /// <summary>
        /// There is no disposable to return; the subscription ends when the token is cancelled.
        /// </summary>
        public static void SubscribeSafe<T>(this IObservable<T> observable, Action<T> onNext, Action<Exception> onError, Action onCompleted, System.Threading.CancellationToken token) {
            observable.Subscribe(MakeSafeObserver(onNext, onError, onCompleted), token);
        }
    }
}
