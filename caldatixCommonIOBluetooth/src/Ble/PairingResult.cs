namespace caldatix.Common.IO.Bluetooth.Ble
{
    /// <summary>
    /// Represents the pairing result returned by a pairing request for <see cref="IRemoteDevice.Pair"/>.
    /// </summary>
    public enum PairingResult
    {
        /// <summary>
        /// The OS paired to the Bluetooth device.
        /// </summary>
        Paired,

        /// <summary>
        /// The OS is not ready to pair to the device. 
        /// <para>This is not an error, and retrying the pairing operation at a later time may succeed.</para>
        /// </summary>
        NotReadyToPair,

        /// <summary>
        /// The operating system was unable to pair to the device.
        /// <para>BLE devices may drop their pairing information without informing the host on the headset,
        /// which could lead to this error.</para>
        /// </summary>
        NotPaired,

        /// <summary>
        /// The device is already paired.
        /// </summary>
        AlreadyPaired,

        /// <summary>
        /// The connection was rejected by the Bluetooth device.
        /// </summary>
        ConnectionRejected,

        /// <summary>
        /// A maximum number of connections have been exceeded.
        /// </summary>
        TooManyConnections,

        /// <summary>
        /// A hardware error occurred during the pairing process.
        /// </summary>
        HardwareFailure,

        /// <summary>
        /// The pairing time exceeded the time allowed to receive a PIN due to a lack of response from the device.
        /// </summary>
        AuthenticationTimeout,

        /// <summary>
        /// The user has disallowed this type of pairing.
        /// </summary>
        AuthenticationNotAllowed,

        /// <summary>
        /// The device security data is incorrect. Remove and add the device again.
        /// </summary>
        AuthenticationFailure,

        /// <summary>
        /// There are no supported profiles between the device and the system.
        /// </summary>
        NoSupportedProfiles,

        /// <summary>
        /// There is insufficient security to allow pairing, such as when Windows or an app requests a level of security that is stronger than the device supports.
        /// </summary>
        ProtectionLevelCouldNotBeMet,

        /// <summary>
        /// The app doesn't have permission to pair to the device.  While calling <see cref="IRemoteDevice.Pair"/>, if you
        /// encountered this error, it is likely that your app did not declare the correct capabilities in the Package.appxmanifest file.
        /// <para>For pairing to DeviceInformation.kind == defaultKind, the device needs @"&lt;DeviceCapability Name=""radios"" /&gt;".
        /// If you encounted this error while using <see cref="IRemoteDevice.Pair"/> on a DeviceInformation.kind, the the device capability needs
        /// @"&lt;DeviceCapability Name=""bluetooth"" /&gt;".</para>
        /// </summary>
        AccessDenied,

        /// <summary>
        /// The software caller tried to supply an invalid custom PIN for Just Works pairing.
        /// </summary>
        InvalidCeremonyData,

        /// <summary>
        /// The pairing ceremony was canceled.
        /// </summary>
        PairingCanceled,

        /// <summary>
        /// Another pairing operation is already in progress.
        /// </summary>
        OperationAlreadyInProgress,

        /// <summary>
        /// A <see cref="DevicePairingRequestedEventHandler"/> wasn't registered to the pairing request.
        /// </summary>
        RequiredHandlerNotRegistered,

        /// <summary>
        /// The <see cref="DevicePairingRequestedEventHandler"/> rejected the pairing request.
        /// </summary>
        RejectedByHandler,

        /// <summary>
        /// The device already has an active association with a remote Bluetooth device.
        /// </summary>
        RemoteDeviceHasAssociation,

        /// <summary>
        /// The pairing failed.
        /// </summary>
        Failed,

        /// <summary>
        /// The device is not connected, so it cannot be paired or used.
        /// </summary>
        DeviceNotReady
    }
}
