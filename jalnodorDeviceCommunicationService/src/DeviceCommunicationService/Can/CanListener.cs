using jalnodor.Core.Ecu;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Xcp;
using bravelia.ASAP2;
using bravelia.Comm.CAN;
using Serilog;

namespace jalnodor.DeviceCommunicationService.Can;

/// <summary>
/// Represents a listener for CAN (Controller Area Network) communications, providing methods to register and handle callbacks for CAN frame handling.
/// </summary>
public partial class CanListener : IDisposable
{
    /// <summary>
    /// Represents an observable sequence of CAN frames.
    /// </summary>
    /// <remarks>
    /// This is a read-only public field that exposes a reactive stream of CAN frames.
    /// </remarks>
    public readonly IObservable<CANFrame> Frames;

    /// <summary>
    /// Represents a subject that emits the state of the CAN USB adapter.
    /// </summary>
    public readonly Subject<CanUsbAdapterState.Types.UsbState> CanUsbAdapterStates = new();

    /// <summary>
    /// Indicates whether the object has been disposed.
    /// </summary>
    private bool Disposed;

    /// <summary>
    /// Represents the CAN adapter configuration used for initialization and management of CAN communication.
    /// </summary>
    private readonly AdapterConfig Adapter = new();

    /// <summary>
    /// Represents a lock object used for thread synchronization.
    /// </summary>
    private readonly object SyncLock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="CanListener"/> class.
    /// </summary>
    public CanListener()
    {
        // Cold observable: each subscriber attaches its own handler to the adapter event and
        // removes it on dispose, so frames flow only while someone is subscribed.
        Frames =
            Observable
                .Create<CANFrame>(observer =>
                {
                    var frameProviderDisposable = new SerialDisposable();

                    // A local function gives one delegate instance, which the removal in the
                    // dispose action needs in order to find and detach the same handler.
                    void FrameHandler(object? sender, CANEventArgs e) => observer.OnNext(e.Frame);
                    Adapter.CANEvent += FrameHandler;

                    return new CompositeDisposable(frameProviderDisposable,
                        Disposable.Create(() => Adapter.CANEvent -= FrameHandler));
                });
        // Hot-plug notifications are routed here so the adapter can be reopened or closed as the
        // device comes and goes.
        UsbHardware.HardwareChanged += CanUsbAdapterChanged;
    }

    /// <summary>
    /// Gets the CAN provider instance responsible for initializing and managing CAN communication.
    /// </summary>
    /// <remarks>
    /// This property triggers re-initialization of the CAN provider if it is not available.
    /// </remarks>
    public ICANProvider? Provider
    {
        get
        {
            lock (SyncLock)
            {
                try
                {
                    // A provider that exists but reports itself unavailable is reopened on read.
                    // Any failure returns null, so callers cannot tell a failed reopen from no
                    // configured adapter.
                    if (Adapter.Provider is not null && !Adapter.Provider.isAvailable())
                        Adapter.Open();
                    return Adapter.Provider;
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Sets the configuration for the CAN (Controller Area Network) device.
    /// </summary>
    /// <param name="configuration">The configuration for the CAN device.</param>
    public SetConfigurationResponse.Types.Result SetCanConfiguration(
        CanConfiguration configuration)
    {
        // Serialises reconfiguration with the Provider getter, so a provider is never reopened
        // while it is being replaced.
        lock (SyncLock)
        {
            return Adapter.Create(configuration);
        }
    }

    private void CanUsbAdapterChanged(object? sender, UsbHardware.UsbEventArgs e)
    {
        // Id is set only by a successful Create for a known manufacturer. Until then, and for
        // other adapters, hot-plug events are ignored. The lock keeps SetCanConfiguration from
        // replacing the provider meanwhile.
        lock (SyncLock)
        {
            if (Adapter.Id == e.CanAdapterId)
                switch (e.State)
                {
                    case UsbHardware.UsbState.Attached:
                        // Reopens with the stored configuration so a replugged adapter resumes
                        // without a new SetCanConfiguration call.
                        Adapter.Open();
                        CanUsbAdapterStates.OnNext(CanUsbAdapterState.Types.UsbState.Attached);
                        break;
                    case UsbHardware.UsbState.Removed:
                        Adapter.Close();
                        CanUsbAdapterStates.OnNext(CanUsbAdapterState.Types.UsbState.Removed);
                        break;
                }
        }
    }

    /// <summary>
    /// Releases the CAN adapter by resetting the configuration to an unknown manufacturer.
    /// </summary>
    private void ReleaseUnmanagedResources()
    {
        // Switching to Unknown disposes the provider and clears Id, then returns early because
        // Unknown counts as installed and needs no open.
        SetCanConfiguration(new CanConfiguration
                           {
                               AdapterManufacturer = CanConfiguration.Types.CanAdapterManufacturer.Unknown
                           });
    }

    /// <summary>
    /// Disposes of the resources used by the <see cref="CanListener"/> class.
    /// </summary>
    /// <param name="disposing">A boolean value indicating whether the method is called from the <see cref="Dispose()"/> method (true) or from the finalizer (false).</param>
    private void Dispose(bool disposing)
    {
        // The flag is set in finally, so a release that throws is not retried by a later Dispose
        // or by the finalizer.
        if (Disposed)
            return;
        try
        {
            // The static event would keep this listener alive and calling its disposed subject.
            UsbHardware.HardwareChanged -= CanUsbAdapterChanged;
            ReleaseUnmanagedResources();

            // The subject is managed, so it is disposed only on explicit Dispose and not from the
            // finalizer.
            if (disposing)
                CanUsbAdapterStates.Dispose();
        }
        finally
        {
            Disposed = true;
        }
    }

    /// <summary>
    /// Releases all resources used by the current instance of the <see cref="CanListener"/> class.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        // The adapter is already released, so the finalizer must not run it again.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Destructor of CAN listener.
    /// </summary>
    ~CanListener()
    {
        Dispose(false);
    }

    /// <summary>
    /// Represents a configuration for a CAN adapter.
    /// </summary>
    private sealed record AdapterConfig
    {
        private CanConfiguration.Types.CanAdapterManufacturer Manufacturer = CanConfiguration.Types.CanAdapterManufacturer.Unknown;
        private CANConfiguration? Cfg;
        public ICANProvider? Provider = null;
        public UsbHardware.CanAdapterId? Id;

        public event EventHandler<CANEventArgs>? CANEvent;

        /// <summary>
        /// Create a CAN adapter configuration using the provided properties.
        /// </summary>
        /// <returns>Returns the result of creating the CAN adapter configuration, indicating if it was successful or if the CAN card was not installed.</returns>
        public SetConfigurationResponse.Types.Result Create(CanConfiguration configuration)
        {
            // False when there is no previous configuration, so only a changed manufacturer or a
            // real change of channel, baud rate or hardware type leads to a reopen.
            var configurationChanged = Cfg is not null &&
                                       (Cfg.Channel != configuration.Channel ||
                                        (int)Cfg.Baudrate != configuration.BaudRate ||
                                        Cfg.HardwareType != Convert.ToInt32(configuration.AdapterType));
            // A manufacturer switch discards the provider, its configuration and the hot-plug Id,
            // because providers are vendor-specific.
            var manufacturerChanged = Manufacturer != configuration.AdapterManufacturer || Provider is null;
            if (manufacturerChanged)
            {
                Id = null;
                Provider?.Dispose();
                Provider = null;
                Cfg = null;
            }

            Manufacturer = configuration.AdapterManufacturer;

            if (!IsAdapterInstalled(Manufacturer))
                return SetConfigurationResponse.Types.Result.AdapterManufacturerNotInstalled;

            // Unknown means "release only", and identical settings keep the open connection
            // untouched.
            if (Manufacturer == CanConfiguration.Types.CanAdapterManufacturer.Unknown ||
                (!manufacturerChanged && !configurationChanged))
                return SetConfigurationResponse.Types.Result.Success;

            // Closed before the new configuration is applied, so the same provider can be reopened
            // with other settings.
            Provider?.close();
            Manufacturer = configuration.AdapterManufacturer;

            if (manufacturerChanged)
            {
                // A provider is created only on a manufacturer switch; otherwise the existing one
                // is reused with the new configuration.
                switch (Manufacturer)
                {
                    case CanConfiguration.Types.CanAdapterManufacturer.Peak:
                        Provider = new bravelia.Comm.CAN.Peak.PeakCAN();
                        break;
                    case CanConfiguration.Types.CanAdapterManufacturer.Vector:
                        Provider = new bravelia.Comm.CAN.Vector.VectorCAN();
                        break;
                    case CanConfiguration.Types.CanAdapterManufacturer.Kvaser:
                        Provider = new bravelia.Comm.CAN.Kvaser.KvaserCAN();
                        break;
                }

                // Callbacks are forwarded through CANEvent, so Frames subscribers stay attached to
                // this record even when the provider is replaced.
                Provider?.registerClient((o, e) => { CANEvent?.Invoke(o, e); });
            }

            // This Id is what hot-plug events are matched against.
            Id = new UsbHardware.CanAdapterId(Manufacturer, configuration.AdapterType);
            // CAN FD is always off here, and BaudRate must hold a value that is valid for the
            // CANBaudrate enum.
            Cfg = new CANConfiguration(
                                       configuration.Channel,
                                       (CANBaudrate)configuration.BaudRate,
                                       CANFDBaudrate.Off)
                  {
                      HardwareType = Convert.ToInt32(configuration.AdapterType)
                  };
            Open();
            return SetConfigurationResponse.Types.Result.Success;
        }

        /// <summary>
        /// Attempts to open a CAN connection using the provided configuration property.
        /// </summary>
        public void Open()
        {
            try
            {
                // Cfg is non-null whenever Provider is, because both are cleared together and Cfg
                // is assigned before this call. A configuration error leaves the adapter closed,
                // and the Provider getter retries later.
                Provider?.open(Cfg!);
            }
            catch (CANConfigException)
            {
            }
        }

        public void Close()
        {
            Provider?.close();
        }

        /// <summary>
        /// Checks if the CAN adapter is installed on the system.
        /// </summary>
        /// <param name="manufacturer">The CAN adapter manufacturer.</param>
        /// <returns>True if the CAN adapter is installed, false otherwise.</returns>
        /// <remarks>
        /// This method checks the existence of the manufacturer's driver library in the system folder
        /// matching the process architecture (system32 or SysWOW64).
        /// </remarks>
        private static bool IsAdapterInstalled(CanConfiguration.Types.CanAdapterManufacturer manufacturer)
        {
            // Vector ships separate 32- and 64-bit libraries. A manufacturer without an entry
            // yields null and counts as installed.
            var fileName = manufacturer switch
                           {
                               CanConfiguration.Types.CanAdapterManufacturer.Vector => Environment.Is64BitProcess
                                   ? "vxlapi64.dll"
                                   : "vxlapi.dll",
                               CanConfiguration.Types.CanAdapterManufacturer.Peak => "pcanbasic.dll",
                               CanConfiguration.Types.CanAdapterManufacturer.Kvaser => "canlib32.dll",
                               _ => null
                           };
            if (!string.IsNullOrEmpty(fileName))
            {
                // A 32-bit process on 64-bit Windows loads from SysWOW64 (SystemX86); every other
                // combination uses the System folder.
                var system32Folder = Environment.Is64BitOperatingSystem
                    ? Environment.Is64BitProcess
                          ? Environment.SpecialFolder.System
                          : Environment.SpecialFolder.SystemX86
                    : Environment.SpecialFolder.System;
                return File.Exists(Path.Combine(Environment.GetFolderPath(system32Folder), fileName));
            }

            return true;
        }
    }
}
