/*
 * Exposes CAN configuration over gRPC: each SetConfiguration call passes the request's CAN
 * configuration to the shared CanListener and returns the result that listener reports.
 */
#nullable enable

using jalnodor.DeviceCommunicationService.Can.Interface;

using Grpc.Core;

using bravelia.Comm.CAN;

namespace jalnodor.DeviceCommunicationService.Can
{
    public class CanConfigurationService : jalnodor.DeviceCommunicationService.Can.Interface.CanConfigurationService.CanConfigurationServiceBase
    {
        private readonly CanListener CanListener;

        public CanConfigurationService(CanListener canListener)
        {
            this.CanListener = canListener;
        }

        public override Task<SetConfigurationResponse> SetConfiguration(SetConfigurationRequest request, ServerCallContext context)
        {
            // The work is done synchronously, and Task.FromResult only wraps the listener's
            // result.
            return Task.FromResult(new SetConfigurationResponse
            {
                Result = this.CanListener.SetCanConfiguration(request.CanConfiguration)
            });
        }
    }
}
