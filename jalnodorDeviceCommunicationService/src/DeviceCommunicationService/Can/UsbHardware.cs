/*
 * Tracks whether each known USB CAN adapter is plugged in and raises HardwareChanged when one
 * appears or disappears. The static constructor takes a first snapshot without events, then starts
 * two WMI watchers for device arrival and removal; each event triggers a full rescan that looks
 * for each adapter's id substring among all USB controller device strings. Power resume runs the
 * same rescan, and suspend marks every adapter removed, with both raising events flagged as
 * power-mode ones. All changes to adapter state happen under one lock, so a rescan and suspend
 * handling never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using static jalnodor.DeviceCommunicationService.Can.Interface.CanConfiguration.Types;

namespace jalnodor.DeviceCommunicationService.Can
{
    public static class UsbHardware
    {
        private static readonly object Sync;
        private static readonly List<ManagementEventWatcher> Watchers;
        /// <summary>
        /// Keys are adapter identities; each value holds the id substring searched for and the last
        /// state seen. The dictionary is fixed at startup, so only listed adapters are ever
        /// reported.
        /// </summary>
        private static readonly IReadOnlyDictionary<CanAdapterId, UsbDevice> Devices;

        static UsbHardware()
        {
            Sync = new object();
            Watchers = new List<ManagementEventWatcher>();
            Devices = new Dictionary<CanAdapterId, UsbDevice>
            {
                { new CanAdapterId(CanAdapterManufacturer.Vector, 0x37), new UsbDevice{ DeviceId = @"USB\\\\VID_1248&PID_1050"} },
                { new CanAdapterId(CanAdapterManufacturer.Vector, 0x15), new UsbDevice{ DeviceId = @"USB\\\\VID_1248&PID_1001"} },
                { new CanAdapterId(CanAdapterManufacturer.Peak, 0x51), new UsbDevice{ DeviceId = @"USB\\\\VID_0C72&PID_000"} },
                { new CanAdapterId(CanAdapterManufacturer.Kvaser), new UsbDevice{ DeviceId = @"USB\\\\VID_0BFD&PID_000"} },
            };

            // This first scan raises no events. A new UsbDevice starts with State 0, which is
            // neither Attached nor Removed, so a successful scan stores a real state for every
            // adapter; if enumeration fails, states stay 0 until the next successful scan.
            UpdateDeviceStates(false);

            var watcher = new ManagementEventWatcher();
            watcher.EventArrived += watcher_EventChanged;
            // The UsbState values are written into the query as event types, so they must stay
            // equal to the event types watched; both watchers share one handler because it rescans
            // everything whatever the event.
            watcher.Query = new WqlEventQuery(
                $"SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = {(int)UsbState.Attached}");
            Watchers.Add(watcher);
            watcher.Start();

            watcher = new ManagementEventWatcher();
            watcher.EventArrived += watcher_EventChanged;
            watcher.Query = new WqlEventQuery(
                $"SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = {(int)UsbState.Removed}");
            Watchers.Add(watcher);
            watcher.Start();

            Microsoft.Win32.SystemEvents.PowerModeChanged += systemEventsPowerModeChanged;
        }

        public record CanAdapterId(CanAdapterManufacturer AdapterManufacturer, int AdapterType = 0x00);

        public enum UsbState
        {
            Attached = 2,
            Removed = 3
        }

        public sealed class UsbEventArgs : EventArgs
        {
            public readonly CanAdapterId CanAdapterId;
            public readonly UsbState State;
            
            /// <summary>
            /// True when the event comes from a suspend or resume rather than from a device
            /// watcher.
            /// </summary>
            public readonly bool IsSystemPowerMode;

            internal UsbEventArgs(CanAdapterId canAdapterId, UsbState state, bool isSystemPowerMode)
            {
                CanAdapterId = canAdapterId;
                State = state;
                IsSystemPowerMode = isSystemPowerMode;
            }
        }

        public static event EventHandler<UsbEventArgs> HardwareChanged;

        /// <summary>
        /// Handlers run while Sync is held, on the thread that triggered the scan, with a null
        /// sender because the class is static.
        /// </summary>
        private static void UpdateDeviceStates(bool raiseEvents = false, bool isSystemPowerMode = false)
        {
            lock (Sync)
            {
                var devicesPaths = GetDevicePaths();
                // A failed enumeration tells nothing, so no adapter is taken for removed.
                if (devicesPaths == null)
                {
                    return;
                }

                foreach (var device in Devices)
                {
                    var raiseEvent = raiseEvents;

                    // An adapter counts as attached if any device string contains its DeviceId;
                    // FirstOrDefault then returns that string rather than null.
                    UsbState deviceState = devicesPaths.FirstOrDefault(x => x.Contains(device.Value.DeviceId)) == null ? UsbState.Removed : UsbState.Attached;

                    // Events fire only on a change, so a scan that finds the same state as before
                    // stays silent even with raiseEvents true.
                    if (deviceState == device.Value.State)
                    {
                        raiseEvent = false;
                    }

                    device.Value.State = deviceState;

                    if (raiseEvent)
                    {
                        HardwareChanged?.Invoke(null, new UsbEventArgs(device.Key, device.Value.State, isSystemPowerMode));
                    }
                }
            }
        }
        
        public sealed class UsbDevice
        {
            public UsbState State { get; internal set; }
            public string DeviceId { get; internal init; } = string.Empty;
        }

        private static IEnumerable<string> GetDevicePaths()
        {
            var devicePaths = new List<string>();

            try
            {
                using (var usbDevicesSearcher = new ManagementObjectSearcher("Select * From Win32_USBControllerDevice"))
                {
                    var usbDevices = usbDevicesSearcher.Get();

                    foreach (var usbDevice in usbDevices)
                    {
                        devicePaths.Add(usbDevice.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Enumerating USB devices");
                // Returning null rather than an empty list matters: an empty list would mark every
                // adapter removed, while null makes the caller skip the scan.
                return null;
            }
            
            return devicePaths;
        }

        private static void watcher_EventChanged(object sender, EventArrivedEventArgs e)
        {
            UpdateDeviceStates(true);
        }

        private static void systemEventsPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch(e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    UpdateDeviceStates(true, true);
                    break;
                // Suspend does not enumerate; it marks each adapter removed and raises events only
                // for those not already removed, so the rescan on resume reports the still-present
                // ones as attached again.
                case Microsoft.Win32.PowerModes.Suspend:
                    // Under the rescan's lock, so the two never change a State at once.
                    lock (Sync)
                    {
                        foreach (var device in Devices)
                        {
                            if (device.Value.State != UsbState.Removed)
                            {
                                device.Value.State = UsbState.Removed;

                                HardwareChanged?.Invoke(null, new UsbEventArgs(device.Key, device.Value.State, true));
                            }
                        }
                    }
                    break;
            }
        }
    }
}
