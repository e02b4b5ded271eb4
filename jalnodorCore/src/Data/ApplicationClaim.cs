using System.Net.NetworkInformation;

namespace jalnodor.Core.Data;

/// <summary>
/// A sensor claimed by this application, by its Bluetooth address, with the user's memo.
/// </summary>
public record ApplicationClaim(PhysicalAddress Mac, string Memo = "");
