using System.Net.NetworkInformation;

namespace jalnodor.Core.Data;

/// <summary>
/// A sensor claimed by this application, by its Bluetooth address.
/// </summary>
public record ApplicationClaim(PhysicalAddress Mac);
