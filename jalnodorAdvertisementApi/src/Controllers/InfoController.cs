/*
 * Exposes two GET endpoints: one reports this service's network addresses, version, license state
 * and available updates, and the other builds a downloadable diagnostic zip. The summary endpoint
 * reads the license first and only contacts the update checker when the license check succeeds,
 * sending the device fingerprint and license memo with it. The zip endpoint asks every configured
 * receiver for its full info package and starts all those requests before awaiting any of them. It
 * then creates the application's own info zip and adds each receiver's non-empty package and
 * dongle trace to it as extra entries before returning the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using jalnodor.AdvertisementApi;
using jalnodor.Core.License;
using jalnodor.Core.Sensor;
using jalnodor.Core.UpdateChecker;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Info.Interface;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Serilog;

namespace jalnodor.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class InfoController : ControllerBase
    {
        private readonly HttpClient HttpClient;
        private readonly IOptions<VersionCheckOptions> Options;
        private readonly LicenseReader LicenseReader;
        private readonly ReceiverClients ReceiverClients;

        public InfoController(HttpClient httpClient, IOptions<VersionCheckOptions> options, LicenseReader licenseReader, ReceiverClients receiverClients)
        {
            this.Options = options;
            this.LicenseReader = licenseReader;
            this.ReceiverClients = receiverClients;

            this.HttpClient = httpClient;
        }

        [HttpGet]
        public async Task<ActionResult<InfoDto>> Get()
        {
            // Every unicast address of every interface is listed, except that on Windows only
            // addresses flagged as DNS-eligible are kept.
            var ipAddresses =
                NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses
                        .Where(ip => !OperatingSystem.IsWindows() || ip.IsDnsEligible) // known on Windows only
                        .Select(ip => ip.Address.ToString()))
                    .ToList();

            var licenseCheckResult = LicenseReader.GetLicenseCheck();
            if (!licenseCheckResult.IsSuccess)
            {
                // Without a valid license no update check is made, so update info, expiry date and
                // security codes are null, while the version and addresses are still reported.
                return new InfoDto(null, ThisAssembly.Version, null, ipAddresses, null);
            }

            var licenseCheck = licenseCheckResult.Force();

            var fingerprint = LicenseReader.FingerprintTools.PublicFingerprintAsString;
            // A failed update check does not fail the request; it only leaves updateInfo null in
            // the response below.
            var updateInfo = await UpdateChecker.GetUpdateInfo(HttpClient, Options, [], [], fingerprint, licenseCheck.LicenseMemo);

            return new InfoDto(
                updateInfo.IsSuccess ? VersionInfoDto.FromResponse(updateInfo.Force()) : null,
                apiVersion: ThisAssembly.Version,
                licenseCheck.LicenseExpirationDate,
                ipAddresses,
                licenseCheck.GetSecurityCodes.Select(x => x.alias).ToList()
            );
        }

        [HttpGet("loggingPackage")]
        public async Task<IActionResult> GetLoggingPackage()
        {
            // When the license check fails, DefaultValue supplies the default mode and a null
            // expiry string, so the package is still produced.
            var (licenseMode, licenseExpirationDate) =
                LicenseReader.GetLicenseCheck()
                    .Select(c => (c.LicenseMode, c.LicenseExpirationDate.ToString()))
                    .DefaultValue((default, null));

            // A non-default mode gives "<mode> (expires: <date>)", and the default mode is printed
            // on its own without an expiry.
            string strLic = licenseMode != default ? $"{licenseMode} (expires: {licenseExpirationDate})" : $"{licenseMode}";

            // Acquire info package from device(s) and write each to its own zip
            List<(ApiConfiguration.Receiver receiver, Task<GetInfoResponse> request)> receiverRequests = [];
            // Each request is wrapped in Task.Run and stored rather than awaited here, so all
            // receivers are queried concurrently.
            foreach ((SensorAdvertisementClientFacade? facade, ApiConfiguration.Receiver receiver) in ReceiverClients.Receivers.Value)
            {
                GetInfoRequest request = new() { IncludeFullInfoPackage = true };
                receiverRequests.Add((receiver, Task.Run(() => facade.InfoServiceClient.GetInfoAsync(request).ResponseAsync)));
            }

            List<(ApiConfiguration.Receiver receiver, GetInfoResponse info)> dcsResponses = [];
            // Tasks are awaited in configuration order, and a receiver that throws or returns
            // neither a package nor a trace is logged and left out without affecting the others.
            foreach ((ApiConfiguration.Receiver receiver, Task<GetInfoResponse> dcsTask) in receiverRequests)
            {
                try
                {
                    GetInfoResponse response = await dcsTask;
                    if (response.FullInfoPackageContents.IsEmpty && response.DongleTrace.IsEmpty)
                    {
                        Log.Warning("No full info package or dongle trace from {Receiver}", receiver.title);
                        continue;
                    }
                    dcsResponses.Add((receiver, response));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while getting info package from receiver {Receiver}", receiver.title);
                }
            }

            // A null path from the app info step ends the request with a 500 and skips the
            // receiver data entirely.
            string? filePath = await Logging.CreateAppInfo(0, ("License", strLic));
            if (filePath == null)
            {
                return StatusCode(500, "Could not create app info zip.");
            }

            using System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(filePath, System.IO.Compression.ZipArchiveMode.Update);
            // Each package and trace is added under the receiver's title and stored without
            // further compression.
            foreach ((ApiConfiguration.Receiver receiver, GetInfoResponse info) in dcsResponses)
            {
                if (!info.FullInfoPackageContents.IsEmpty) // Might be empty, since DCS might fail or the device might be disconnected. In that case, we just skip it.
                {
                    byte[] contents = info.FullInfoPackageContents.ToByteArray();
                    archive.CreateEntry(receiver.title + ".zip", System.IO.Compression.CompressionLevel.NoCompression)
                        .Open().Write(contents);
                }

                if (!info.DongleTrace.IsEmpty)
                {
                    byte[] dongleTrace = info.DongleTrace.ToByteArray();
                    archive.CreateEntry(receiver.title + "_DongleTrace.zip", System.IO.Compression.CompressionLevel.NoCompression)
                        .Open().Write(dongleTrace);
                }
            }

            // The using declaration disposes the archive when the method returns, so the added
            // entries are written to the file before the framework streams it.
            return PhysicalFile(filePath, "application/zip", Path.GetFileName(filePath));
        }

        /// <summary>
        /// Response for the summary endpoint; the nullable members are null when the license check
        /// or the update check fails.
        /// </summary>
        public record InfoDto(VersionInfoDto? updateInfo, string apiVersion, DateTimeOffset? licenseExpirationDate, List<string>? ipAddresses, List<string>? securityCodes);
        public record CurrentVersionDto(string major, string minor, string patch);
    }
}
