using System.Text.Json;

namespace jalnodor.Core.License;

/// <summary>
/// What the vendor needs to issue a licence for this machine; sent encrypted (LicenseHelperLocal.Encrypt).
/// </summary>
public record LicenseRequest(string fingerprint)
{
    public string ToJson() => JsonSerializer.Serialize(this);
}
