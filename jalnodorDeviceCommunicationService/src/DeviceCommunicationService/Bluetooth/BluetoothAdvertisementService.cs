/*
 * Streams Bluetooth advertisements to a gRPC client until the call is cancelled or the source
 * ends. Advertisements from the facade's observable are grouped into time-window batches, or
 * wrapped one per update when no positive frequency is given. Entries with a zero address are
 * removed from each update. Updates are observed on a private dispatcher thread and written into a
 * one-slot channel that keeps only the newest pending update. A separate thread drains that
 * channel into the response stream. The dispatcher must exist before the subscription is built,
 * and it is shut down when the call ends.
 */
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Serilog;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Channels;
using System.Windows.Threading;

namespace jalnodor.DeviceCommunicationService.Bluetooth;

/// <summary>
/// gRPC service implementation that pushes advertisement updates for each subscription request
/// through the shared communication facade.
/// </summary>
public class BluetoothAdvertisementService: Interface.BluetoothAdvertisementService.BluetoothAdvertisementServiceBase
{
    private BluetoothCommunicationFacade communicationFacade;
    /// <summary>
    /// Counter shared by every instance and call, bumped atomically per Subscribe; it only tags log
    /// lines and wraps around past uint.MaxValue.
    /// </summary>
    private static uint RequestId;
    public BluetoothAdvertisementService(BluetoothCommunicationFacade CommunicationFacade)
    {
        communicationFacade = CommunicationFacade;
    }



    /// <summary>
    /// Returns only after the sending thread finishes, so the gRPC stream stays open for the whole
    /// subscription.
    /// </summary>
    public override async Task Subscribe(SubscriptionRequest request, IServerStreamWriter<AdvertisementsUpdate> responseStream, ServerCallContext context)
    {

        var requestId = Interlocked.Increment(ref RequestId);
        // Read once per call, so raising the log level mid-stream does not add the verbose hooks
        // to a running subscription.
        var extraLogging = Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose);

        var allAdvItems = communicationFacade.GetServices(request.BluetoothOptions)
               .AdvertisementObservable;

        if (extraLogging)
        {
            allAdvItems = allAdvItems.Do(x =>
            {
                Log.Verbose("[Thread: {ThreadId}] WATCHER: Advertisement with timestamp {ArgsTimestamp} received",
                           Environment.CurrentManagedThreadId,
                            x.Timestamp);
            });
        }

        // With a frequency of 100, everything received in each 100 ms window becomes one list and
        // empty windows are skipped; with 0 or less each advertisement becomes its own single-item
        // batch.
        var advertisementBatches = request.UpdateFrequencyInMilliseconds > 0 ? allAdvItems
                                        .Buffer(TimeSpan.FromMilliseconds(request.UpdateFrequencyInMilliseconds))
                                        .Where(ads => ads.Count > 0) : allAdvItems.Select(ad => new[] { ad });


        Func<IList<Advertisement>, AdvertisementsUpdate> groupAsAdvertisementsUpdate = advertisements =>
        {
            if (extraLogging)
            {
                var earliest = advertisements.MinBy(a => a.Timestamp);
                Log.Verbose("[Thread: {ThreadId}] Packaged packet with {Count} advertisements. Earliest: {Timestamp}. Request ID: {RequestId}",
                            Environment.CurrentManagedThreadId,
                            advertisements.Count,
                            earliest?.Timestamp,
                            requestId);
            }

            AdvertisementsUpdate advertisementsUpdate = new AdvertisementsUpdate();
            // If every advertisement in a batch has address 0, the update is still produced and
            // sent, just with no entries.
            advertisementsUpdate.Advertisements.AddRange(advertisements.Where(a => a.BluetoothAddress != 0));
            return advertisementsUpdate;
        };
        var updates = advertisementBatches.Select(groupAsAdvertisementsUpdate);


        var process = Process.GetCurrentProcess();

        // Capacity 1 with DropOldest means a write never waits: if the sender has not taken the
        // previous update yet, that update is discarded and, with verbose logging, reported
        // through this callback.
        var channel = Channel.CreateBounded<AdvertisementsUpdate>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest }, extraLogging ? update =>
            {
                Log.Verbose("[Thread: {ThreadId}] Dropped packet with {Count} advertisements. Earliest: {Timestamp}. Request ID: {RequestId}. Current thread count: {ThreadCount}",
                            Environment.CurrentManagedThreadId,
                            update.Advertisements.Count,
                            update.Advertisements.MinBy(a => a.Timestamp)?.Timestamp,
                            requestId,
                            process.Threads.Count);
            } : null);

        Exception exception = null;

        // Lets the request wait until the new thread has created its own dispatcher, which is
        // needed to build the DispatcherScheduler below.
        var subscriptionThreadCreated = new TaskCompletionSource<Dispatcher>();

        var subscriptionThread = new Thread(() =>
            {
                subscriptionThreadCreated.SetResult(Dispatcher.CurrentDispatcher);
                try
                {
                    // Pumps the dispatcher queue until InvokeShutdown is called in the finally
                    // block; any exception from the pump is swallowed so the thread just ends.
                    Dispatcher.Run();
                }
                catch { }
            });
        subscriptionThread.Priority = ThreadPriority.Highest;
        subscriptionThread.Start();
        // Awaited before subscribing so the scheduler is never created without a running
        // dispatcher.
        var dispatcher = await subscriptionThreadCreated.Task;



        // Wrapped as a disposable so the finally block stops the dispatcher thread on every exit
        // path, including exceptions.
        var dispatcherCleanup = Disposable.Create(() => dispatcher.InvokeShutdown());



        try
        {
            Action<AdvertisementsUpdate> externalSubscriber = extraLogging ? advertisementsUpdate =>
            {
                var earliest = advertisementsUpdate.Advertisements.MinBy(a => a.Timestamp);
                Log.Verbose("[Thread: {ThreadId}] Processing packet with {Count} advertisements. Earliest: {Timestamp}. Request ID: {RequestId}",
                            Environment.CurrentManagedThreadId,
                            advertisementsUpdate.Advertisements.Count,
                            earliest?.Timestamp,
                            requestId);
                // Because the channel drops the oldest item instead of blocking, this Wait returns
                // without holding the dispatcher thread for long.
                channel.Writer.WriteAsync(advertisementsUpdate).AsTask().Wait();
            } : advertisementsUpdate =>
            {
                channel.Writer.WriteAsync(advertisementsUpdate).AsTask().Wait();
            };

            
            // Stores the error for the request thread to rethrow and completes the writer so the
            // reading loop sees the end and stops.
            void OnError(Exception e)
            {
                exception = e;
                channel.Writer.Complete(null);
            }
            void OnCompleted()
            {
                channel.Writer.Complete(null);
            }

            // All updates are delivered on the dispatcher thread, so channel writes happen one
            // after another on a single thread.
            updates
                .ObserveOn(new DispatcherScheduler(dispatcher))
                .SubscribeSafe(externalSubscriber,
                                OnError,
                                OnCompleted, context.CancellationToken);

            TaskCompletionSource sendJobTcs = new TaskCompletionSource();

            if(extraLogging)
            {

                new Thread(() =>
                {
                    try
                    {
                        // Returns false once the writer is completed by OnError or OnCompleted,
                        // which ends the loop normally.
                        while (channel.Reader.WaitToReadAsync(context.CancellationToken).AsTask().GetAwaiter().GetResult())
                        {
                            var advertisementsUpdate = channel.Reader.ReadAsync(context.CancellationToken).AsTask().GetAwaiter().GetResult();
                            var earliest = advertisementsUpdate.Advertisements.MinBy(a => a.Timestamp);
                            Log.Verbose("[Thread: {ThreadId}] Sending packet with {Count} advertisements. Earliest: {Timestamp}. Request ID: {RequestId}",
                                                 Environment.CurrentManagedThreadId,
                                                 advertisementsUpdate.Advertisements.Count,
                                                 earliest?.Timestamp,
                                                 requestId);
                            // Blocks until the message is written, so at most one write to the
                            // response stream is in progress at a time.
                            responseStream.WriteAsync(advertisementsUpdate, context.CancellationToken).Wait(context.CancellationToken);
                            Log.Verbose("[Thread: {ThreadId}] Packet {Timestamp} sent. Request ID: {RequestId}",
                                                    Environment.CurrentManagedThreadId,
                                                    earliest?.Timestamp,
                                                    requestId);


                        }
                        sendJobTcs.SetResult();
                    }
                    catch (OperationCanceledException)
                    {

                        // Cancellation of the call counts as a normal end, not a failure of the
                        // send job.
                        sendJobTcs.SetResult();
                    }
                    catch (Exception ex)
                    {
                        sendJobTcs.SetException(ex);
                    }
                }).Start();
                // A failure from the send thread surfaces here through SetException and leaves
                // through the finally block.
                await sendJobTcs.Task;

                if (context.CancellationToken.IsCancellationRequested)
                {
                    Serilog.Log.Verbose("[Thread: {ThreadId}] aborting advertisement subscription because cancellation was requested. Request ID: {RequestId}", Environment.CurrentManagedThreadId, requestId);

                }
                else if (exception != null)
                {
                    Serilog.Log.Verbose(exception, "[Thread: {ThreadId}] advertisement subscription ending because of exception. Request ID: {RequestId}", Environment.CurrentManagedThreadId, requestId);

                }


                Serilog.Log.Verbose("[Thread: {ThreadId}] advertisement subscription ended. Request ID: {RequestId}", Environment.CurrentManagedThreadId, requestId);
            }
            else
            {
                new Thread(() =>
                {
                    try
                    {
                        while (channel.Reader.WaitToReadAsync(context.CancellationToken).AsTask().GetAwaiter().GetResult())
                        {
                            var advertisementsUpdate = channel.Reader.ReadAsync(context.CancellationToken).AsTask().GetAwaiter().GetResult();
                            
                            responseStream.WriteAsync(advertisementsUpdate, context.CancellationToken).Wait(context.CancellationToken);
                        }
                        sendJobTcs.SetResult();
                    }
                    catch (OperationCanceledException)
                    {

                        sendJobTcs.SetResult();
                    }
                    catch (Exception ex)
                    {
                        sendJobTcs.SetException(ex);
                    }
                }).Start();
                await sendJobTcs.Task;
            }
            // Rethrows an error from the advertisement source only after the sender has drained
            // and stopped, so the client receives the earlier updates first.
            if (exception != null)
                throw exception;
        }
        finally
        {


            // Stops the dispatcher thread whether the subscription ended normally, by cancellation
            // or by an exception.
            dispatcherCleanup.Dispose();
        }
    }
}
