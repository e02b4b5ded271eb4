namespace jalnodor.AdvertisementApi
{
    /// <summary>
    /// Represents a receiver.
    /// </summary>
    /// <param name="name">The name of the receiver.</param>
    /// <param name="signalStrengthInDBm">The signal strength in dBm.</param>
    public record ReceiverDto (string name, int signalStrengthInDBm);
}
