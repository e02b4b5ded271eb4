/*
 * Streams the Bluetooth connection status of every receiver to HTTP clients as server-sent events.
 * The constructor builds an observable that sends each subscriber a status snapshot at once and
 * another whenever any receiver raises its status-changed event. Switch re-wires to the current
 * receiver list whenever that list changes. Get subscribes, writes each snapshot as an event, and
 * holds the request open until the stream ends or the client leaves.
 */
using jalnodor.Core.Sensor;
using jalnodor.Core.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Collections.Immutable;
using System.Reactive.Linq;

namespace jalnodor.AdvertisementApi
{
    [ApiController]
    [Route("[controller]")]
    public class ConnectionsController : ControllerBase
    {
        private readonly IObservable<ConnectionStatusDto> ConnectionUpdates;

        public ConnectionsController(ReceiverClients receiverClients)
        {
            ConnectionUpdates = Observable.Create<ConnectionStatusDto>(observer =>
            {
                // Subscribes to the merged advertisements of the current receivers and discards
                // the values. Switch drops the previous receivers' streams when the list changes,
                // and this subscription is disposed together with the status subscription.
                var advertisementsSubscription =
                    receiverClients.Receivers.Select(receivers => Observable.Merge(receivers.Select(x => x.Client.Advertisements)))
                                             .Switch()
                                             .Subscribe();

                // A new client gets the current state immediately instead of waiting for the first
                // change.
                observer.OnNext(CurrentConnectionState());

                var receiverConnectionStatusEvents =
                    receiverClients.Receivers.Select(receivers => Observable.Merge(receivers.Select(facadeAndReceiver =>
                    {
                        var (facade, _) = facadeAndReceiver;
                        return Observable.FromEventPattern(h => facade.BluetoothConnectionStatusChanged += h,
                                                           h => facade.BluetoothConnectionStatusChanged -= h);
                    })));

                // Every event, from any receiver, produces a full snapshot of all receivers rather
                // than a single changed entry.
                var statusChangesSubscription =
                    receiverConnectionStatusEvents.Switch()
                                                  .Select(_ => CurrentConnectionState())
                                                  .Subscribe(observer);

                return new System.Reactive.Disposables.CompositeDisposable(statusChangesSubscription, advertisementsSubscription);
            });

            // Reads the receiver list's current value directly and turns each status into its enum
            // name.
            ConnectionStatusDto CurrentConnectionState()
            {
                return new ConnectionStatusDto(DateTimeOffset.Now, receiverClients.Receivers.Value.Select(facadeAndReceiver =>
                {
                    var (facade, receiver) = facadeAndReceiver;
                    return new ReceiverDto(receiver.title, facade.BluetoothConnectionStatus.ToString());
                }).ToList());
            }
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            // This content type makes the response an event stream.
            Response.Headers.Add("Content-Type", "text/event-stream");
            var tcs = new TaskCompletionSource();
            ConnectionUpdates
                .Select(dto => JsonConvert.SerializeObject(dto, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }))
                .SubscribeSafe(serializedDto =>
                {
                    // An event frame is a "data:" line followed by a blank line.
                    string msg = "data:" + serializedDto + "\n\n";
                    Response.WriteAsync(msg, HttpContext.RequestAborted).Wait();
                    // Flushing after every write sends each event to the client at once.
                    Response.Body.FlushAsync().Wait();
                },
                e => tcs.SetException(e),
                () => tcs.SetResult(),
                HttpContext.RequestAborted);
            // TrySetResult is used because the task may already have completed or failed.
            HttpContext.RequestAborted.Register(() => tcs.TrySetResult());

            // The request stays open until the update stream completes or fails, or the client
            // leaves. RequestAborted is passed so a client disconnect ends the subscription.
            await tcs.Task;
            return new EmptyResult();
        }

        private record ConnectionStatusDto(DateTimeOffset timestamp, List<ReceiverDto> receivers);

        private record ReceiverDto(string name, string status);
    }
}
