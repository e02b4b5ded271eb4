/*
 * Hands out a license request for this device: the fingerprint string is wrapped in a
 * LicenseRequest, serialized to JSON and encrypted by LicenseHelperLocal.Encrypt with the same
 * FingerprintTools, then sent as requestContent.
 */
using jalnodor.License;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class LicenseRequestController : ControllerBase
{
    public record LicenseRequestDto(string requestContent);

    private readonly jalnodor.License.FingerprintTools FingerprintTools;

    public LicenseRequestController(jalnodor.License.FingerprintTools fingerprintTools)
    {
        FingerprintTools = fingerprintTools;
    }

    [HttpGet]
    public LicenseRequestDto Get()
    {
        return new LicenseRequestDto(Core.License.LicenseHelperLocal.Encrypt(new Core.License.LicenseRequest(FingerprintTools.FingerprintAsString).ToJson(), FingerprintTools));
    }
}
