/*
 * Lets async code await a WaitHandle without blocking a thread. The thread pool watches the handle
 * and completes a TaskCompletionSource: true when signaled, false on timeout. Cancelling the token
 * faults the await with TaskCanceledException.
 */
using System.Threading;
using System.Threading.Tasks;

namespace jalnodor.Core.Utilities;

public static class Extensions
{
    public static async Task<bool> WaitOneAsync(
        this WaitHandle handle,
        int millisecondsTimeout = Timeout.Infinite,
        CancellationToken? cancellationToken = default)
    {
        RegisteredWaitHandle? registeredHandle = null;
        var tokenRegistration = default(CancellationTokenRegistration);
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            // The final true means the wait runs once. The callback stops after the first signal
            // or timeout.
            registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                handle,
                (state, timedOut) => ((TaskCompletionSource<bool>)state!).TrySetResult(!timedOut),
                tcs,
                millisecondsTimeout,
                true);
            if (cancellationToken != null)
                tokenRegistration = cancellationToken.Value.Register(state => ((TaskCompletionSource<bool>)state!).TrySetCanceled(), tcs);
            return await tcs.Task;
        }
        finally
        {
            // Unregistering stops the pool from watching the handle after an early cancel.
            if (registeredHandle != null)
                registeredHandle.Unregister(null);
            // Disposing a CancellationTokenRegistration waits for a callback that is still
            // running. Doing it on the pool keeps that wait off the caller.
            _ = Task.Run(tokenRegistration.Dispose);
        }
    }

}
