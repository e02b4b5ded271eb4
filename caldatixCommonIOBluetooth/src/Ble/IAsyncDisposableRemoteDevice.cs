using System;

namespace caldatix.Common.IO.Bluetooth.Ble
{
    /// <summary>
    /// A remote device whose connection is released by disposing it.
    /// </summary>
    public interface IAsyncDisposableRemoteDevice : IRemoteDevice, IAsyncDisposable
    {
    }
}
