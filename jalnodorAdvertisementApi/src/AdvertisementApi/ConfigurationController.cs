/*
 * Serves and replaces the API's custom settings file over HTTP. GET returns its raw text, and POST
 * overwrites it with the request body, then reloads configuration.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

using jalnodor.Core.Utilities;
using System.IO;

namespace jalnodor.AdvertisementApi
{
	[ApiController]
	[Route("[controller]")]
	public class ConfigurationController : ControllerBase
	{
		private IConfiguration configuration;

		public ConfigurationController(IConfiguration Configuration, ReceiverClients ReceiverClients)
		{
			configuration = Configuration;
		}

		[HttpGet]
		[LocalhostOnly]
		public string Get()
		{
			if (System.IO.File.Exists(ApplicationPaths.ApiCustomSettingsPath))
				return System.IO.File.ReadAllText(ApplicationPaths.ApiCustomSettingsPath);
			// With no settings file yet, an empty JSON object is returned rather than an error.
			return "{}";
		}

		[HttpPost]
		[LocalhostOnly]
		public void Post([FromBody] object json)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ApplicationPaths.ApiCustomSettingsPath));
			System.IO.File.WriteAllText(ApplicationPaths.ApiCustomSettingsPath, json.ToString());
			// Reloading needs a configuration root; otherwise the file changes but is not reread
			// here.
			if (configuration is IConfigurationRoot root)
				root.Reload();
		}
	}
}
