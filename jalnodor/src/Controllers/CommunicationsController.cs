/*
 * Exposes PUT endpoints that ask the sensor advertisement facade to reconnect Bluetooth, ask the
 * ECU facade to reconnect CAN, and run an ECU discovery broadcast. Discovery takes the broadcast
 * ID and timeout from the stored XCP settings and passes them to the characteristic provider. It
 * turns the response into a DiscoverResultDto holding a short summary and, on success only, a
 * detailed list of every ECU found.
 */
using System.Text;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Sensor;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class CommunicationsController : ControllerBase
    {
        private readonly EcuClientFacade EcuClientFacade;
        private readonly SensorAdvertisementClientFacade SensorAdvertisementClientFacade;
        private readonly IEcuCharacteristicProvider EcuCharacteristicProvider;
        private readonly Core.Data.IMetadataStorage Metadata;

        public CommunicationsController(EcuClientFacade ecuClientFacade, SensorAdvertisementClientFacade sensorAdvertisementClientFacade, IEcuCharacteristicProvider ecuCharacteristicProvider, Core.Data.IMetadataStorage metadata)
        {
            EcuClientFacade = ecuClientFacade;
            SensorAdvertisementClientFacade = sensorAdvertisementClientFacade;
            EcuCharacteristicProvider = ecuCharacteristicProvider;
            Metadata = metadata;
        }

        [HttpPut("bluetooth/reconnect")]
        public void ReconnectBluetooth()
        {
            SensorAdvertisementClientFacade.ReconnectBluetoothCommunication();
        }

        [HttpPut("can/reconnect")]
        public void ReconnectCan()
        {
            EcuClientFacade.ReconnectCanCommunication();
        }

        [HttpPut("can/discover")]
        public DiscoverResultDto DiscoverCan()
        {
            // Settings are fetched from metadata storage on each request rather than kept in the
            // controller.
            var settings = Metadata.Settings.XcpSettings;

            var discoverResponse = EcuCharacteristicProvider.Discover(settings.BroadcastId, settings.BroadcastTimeout);
            // Only the Success branch uses this builder; every other branch returns a single
            // message and leaves the detail null.
            var detailedResult = new StringBuilder(discoverResponse.Result.ToString());
            switch (discoverResponse.Result)
            {
                case DeviceCommunicationService.Xcp.Interface.DiscoverResponse.Types.DiscoverResult.Success:
                    detailedResult.Append(", Discovered: [");
                    // idx counts the entries written so far, so ", " goes between ECUs but not
                    // after the last; with 3 ECUs the separator is appended twice.
                    int idx = 0;
                    foreach (var ecu in discoverResponse.EcuResults)
                    {
                        // The numeric location is cast to the private enum, so 0 to 3 print as FL,
                        // FR, RL, RR and any other value prints as its number; the IDs use
                        // uppercase hex, so 0x7E0 prints as 7E0.
                        detailedResult.Append($"{(Location)ecu.Location} (XCP IDs:{ecu.CmdID:X}/{ecu.RspID:X} Major={ecu.Major} Minor={ecu.Minor} Build={ecu.Build})");
                        idx++;
                        if (idx < discoverResponse.EcuResults.Count)
                        {
                            detailedResult.Append(", ");
                        }
                    }
                    detailedResult.Append(']');
                    // The detailed text starts with the result name, e.g. "Success, Discovered:
                    // [...]".
                    return new($"Discovered {discoverResponse.EcuResults.Count} ECU(s)", detailedResult.ToString());
                case DeviceCommunicationService.Xcp.Interface.DiscoverResponse.Types.DiscoverResult.ProviderMissing:
                    return new("CAN not found!");
                case DeviceCommunicationService.Xcp.Interface.DiscoverResponse.Types.DiscoverResult.NoResponse:
                    return new("Broadcast failed!");
                // Any other result is reported by its enum name alone, with no detail.
                default:
                    return new(discoverResponse.Result.ToString());
            }
        }
        

        /// <summary>
        /// detailedResult defaults to null, which is what all non-Success branches leave it as.
        /// </summary>
        public record DiscoverResultDto(string result, string? detailedResult = null);

        /// <summary>
        /// Member order fixes the mapping 0=FL, 1=FR, 2=RL, 3=RR; reordering the members changes
        /// the names printed for discovered ECUs.
        /// </summary>
        private enum Location
        {
            FL, FR, RL, RR
        }
    }
}
