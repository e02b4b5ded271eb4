using System;

namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents the criteria to filter out weak, near or further away, advertisement packets.
    /// </summary>
    public class BleSignalStrengthFilter
    {
        /// <summary>
        /// Both thresholds default to -127 dBm, the lowest value the documented range allows, so
        /// the default filter drops nothing for weak signal.
        /// </summary>
        private const short DefaultInRangeThresholdInDBm = -127;
        private const short DefaultOutOfRangeThresholdInDBm = -127;
        /// <summary>
        /// With the default filter a device counts as out of range only after 60 seconds below the
        /// out-of-range threshold.
        /// </summary>
        private static readonly TimeSpan DefaultOutOfRangeTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A zero sampling interval puts no minimum gap between signal strength measurements, so
        /// every received measurement can be reported.
        /// </summary>
        private static readonly TimeSpan DefaultSamplingInterval = TimeSpan.Zero;

        /// <summary>
        /// Creates a new instance with the specified settings.
        /// </summary>
        public BleSignalStrengthFilter(
            short inRangeThresholdInDBm,
            short outOfRangeThresholdInDBm,
            TimeSpan outOfRangeTimeout,
            TimeSpan samplingInterval)
        {
            // Values are stored without range checks; keeping them inside -127 to 127 dBm is the
            // caller's task.
            InRangeThresholdInDBm = inRangeThresholdInDBm;
            OutOfRangeThresholdInDBm = outOfRangeThresholdInDBm;
            OutOfRangeTimeout = outOfRangeTimeout;
            SamplingInterval = samplingInterval;
        }

        /// <summary>
        /// Gets the In-Range threshold in decibels of milliwatts.
        /// <para>Represents a range of -127 decibels &lt; p &lt; 127 decibels</para>
        /// </summary>
        public short InRangeThresholdInDBm { get; }

        /// <summary>
        /// Gets the Out-Of-Range threshold in decibels of milliwatts. 
        /// <para>Represents a range of -127 decibels &lt; p &lt; 127 decibels</para>
        /// </summary>
        public short OutOfRangeThresholdInDBm { get; }

        /// <summary>
        /// Gets the time that must pass before the Bluetooth LE watcher publishes to <see cref="IAdvertisementFeed.Advertisements"/>
        /// after receiving a Bluetooth LE advertisement below the out of range threshold value.
        /// </summary>
        public TimeSpan OutOfRangeTimeout { get; }

        /// <summary>
        /// Gets the minimum period of time between the received signal strength (RSS) measurements.
        /// </summary>
        public TimeSpan SamplingInterval { get; }

        /// <summary>
        /// Returns the default settings.
        /// </summary>
        public static BleSignalStrengthFilter DefaultFilter =>
            new BleSignalStrengthFilter(DefaultInRangeThresholdInDBm, DefaultOutOfRangeThresholdInDBm, DefaultOutOfRangeTimeout, DefaultSamplingInterval);
    }
}
