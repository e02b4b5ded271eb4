/*
 * Exposes discovered BLE advertisements as an observable stream for subscribers.
 */
using System;

namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    public interface IAdvertisementFeed
    {
        IObservable<BleAdvertisement> Advertisements { get; }
    }
}
