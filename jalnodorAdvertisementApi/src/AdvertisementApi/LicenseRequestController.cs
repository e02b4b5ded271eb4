/*
 * Serves a license request as a download: the machine fingerprint is wrapped in a request,
 * serialized to JSON, encrypted and returned as UTF-8 bytes.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;

using jalnodor.Core.License;
using jalnodor.License;

namespace jalnodor.AdvertisementApi
{
	[ApiController]
	[Route("[controller]")]
	public class LicenseRequestController : ControllerBase
	{
		private readonly FingerprintTools FingerprintTools;
		public LicenseRequestController(FingerprintTools fingerprintTools)
		{
			FingerprintTools = fingerprintTools;
		}

		[HttpGet]
		public IActionResult Get()
		{
			string encrypted = LicenseHelperLocal.Encrypt(new LicenseRequest(FingerprintTools.FingerprintAsString).ToJson(), FingerprintTools);

			// The octet-stream type and fixed file name make clients save the text as a file.
			return File(Encoding.UTF8.GetBytes(encrypted), "application/octet-stream", "LicenseRequest.bf1licreq");
		}
	}
}
