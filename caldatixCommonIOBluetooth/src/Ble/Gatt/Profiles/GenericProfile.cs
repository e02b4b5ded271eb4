/*
 * Wraps a remote device to discover all its GATT services and their characteristics, then reads
 * the device name from the Generic Access service. DiscoverServiceCharacteristics must finish
 * before GetName is called, because it sets the service that GetName reads from.
 */
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Ble.Gatt.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace caldatix.Common.IO.Bluetooth.Ble.Gatt.Profiles
{
    public class GenericProfile : ProfileBase
    {
        /// <summary>
        /// These parse the constants declared below; constants are compile-time values, so the
        /// declaration order does not matter.
        /// </summary>
        private static readonly Guid GenericAccessServiceGuid = Guid.Parse(GenericAccessServiceUuid);
        private static readonly Guid DeviceNameGuid = Guid.Parse(DeviceNameUuid);

        private const string GenericAccessServiceUuid = "00001800-0000-1000-8000-00805F9B34FB";
        private const string DeviceNameUuid = "00002A00-0000-1000-8000-00805F9B34FB";

        public GenericProfile(IRemoteDevice device)
        {
            Device = device;
        }

        public IEnumerable<IService> Services => Device.Services;

        protected IRemoteDevice Device { get; }
        protected IService GenericAccessService { get; private set; }

        public async Task DiscoverServiceCharacteristics()
        {
            await Device.DiscoverServices();

            foreach (var service in Device.Services)
                await service.DiscoverCharacteristics();

            // Single throws unless exactly one discovered service has the Generic Access UUID.
            GenericAccessService = Services.Single(x => x.Uuid == GenericAccessServiceGuid);
        }

        public async Task<string> GetName()
        {
            return await ReadString(GenericAccessService, DeviceNameGuid);
        }
    }
}
