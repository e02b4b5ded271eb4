/*
 * Contract for running a firmware update and watching progress as a latest snapshot or a stream.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace caldatix.Common.IO.Bluetooth.BlueGecko
{
    public interface IGeckoBleOtaUpdater
    {
        Task Update(string firmwarePath, CancellationToken token);

        UpdateStatus State { get; }

        IObservable<UpdateStatus> StateUpdates { get; }
    }
}
