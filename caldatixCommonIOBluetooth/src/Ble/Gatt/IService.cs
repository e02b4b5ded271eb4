using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace caldatix.Common.IO.Bluetooth.Ble.Gatt
{
    /// <summary>
    /// Characteristics stays empty until DiscoverCharacteristics has run.
    /// </summary>
    public interface IService
    {
        /// <summary>   
        /// Gets the GATT service UUID to uniquely identify the service.
        /// </summary>
        Guid Uuid { get; }

        /// <summary>
        /// GATT service is a collection of characteristics, where a characteristic
        /// contains a single value and any number of descriptors describing that value.
        /// </summary>
        IReadOnlyList<ICharacteristic> Characteristics { get; }

        /// <summary>
        /// Discover the available GATT characteristic details
        /// Discover all the characteristic for this gatt service, including properties,  userDescription etc...
        /// </summary>
        Task DiscoverCharacteristics();

        /// <summary>
        /// Closes the underlying Bluetooth device connection and all open file handles on it. 
        /// </summary>
        void Close();
    }
}
