/*
 * Exposes reading and writing of Bluetooth LE GATT characteristic values as gRPC calls. Each call
 * asks the facade for the services that match the request's Bluetooth options and takes their
 * connection manager. Reads and writes go through RunWithProfile, which gets the device address,
 * PIN, keep-alive flag, call cancellation token, a lambda that works on the device profile, and a
 * local OnError that turns exceptions into typed error responses. Read results become
 * RawValueResult entries, with an access type derived from the characteristic's property flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using jalnodor.DeviceCommunicationService.Bluetooth.Gatt;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Exceptions;
using Grpc.Core;
using Serilog;

namespace jalnodor.DeviceCommunicationService.Bluetooth
{
    /// <summary>
    /// gRPC service implementation; the base class is the generated server base from the Interface
    /// namespace, which shares this class's name.
    /// </summary>
    public class BluetoothCharacteristicService : Interface.BluetoothCharacteristicService.BluetoothCharacteristicServiceBase
    {
        /// <summary>
        /// Source of per-options Bluetooth services; each request resolves its own connection
        /// manager from it rather than holding one.
        /// </summary>
        private readonly BluetoothCommunicationFacade communicationFacade;

        public BluetoothCharacteristicService(BluetoothCommunicationFacade CommunicationFacade)
        {
            communicationFacade = CommunicationFacade;
        }

        /// <summary>
        /// Disconnect goes straight to the manager without RunWithProfile, so it has no OnError
        /// mapping and any exception reaches the gRPC caller as is.
        /// </summary>
        public override async Task<DisconnectFromSensorResponse> DisconnectFromSensor(DisconnectFromSensorRequest request,
            ServerCallContext context)
        {

            var manager = communicationFacade.GetServices(request.BluetoothOptions).BluetoothConnectionManager;

            await manager.DisconnectFromSensor(request.BluetoothAddress);

            return new DisconnectFromSensorResponse();
        }

        /// <summary>
        /// Reads every characteristic of each requested service; results from all services go into
        /// one list in request order, and an empty service list yields a success with no values.
        /// </summary>
        public override Task<GetRawValuesResponse> GetAllValues(GetAllValuesRequest request, ServerCallContext context)
        {
            var manager = communicationFacade.GetServices(request.BluetoothOptions).BluetoothConnectionManager;

            return manager.RunWithProfile(request.BluetoothAddress,
                request.Pin, request.KeepAlive,
                context.CancellationToken,
                async profile =>
                {
                    // Success is set up front; if the lambda throws, OnError builds a response
                    // carrying Error instead.
                    var response = new GetRawValuesResponse()
                    {
                        Success = new GetRawValuesResponse.Types.SuccessData()
                    };
                    var resultValues = new List<RawValueResult>();
                    foreach (var serviceUuid in request.ServiceUuids)
                    {
                        // The profile streams values asynchronously and gets the call's token, so
                        // a cancelled call can stop mid-service.
                        await foreach (var value in profile.GetAllValues(serviceUuid, context.CancellationToken))
                        {
                            var rawValue = new RawValueResult
                            {
                                CharacteristicUuid = value.Guid.ToString(),
                                Value = Google.Protobuf.ByteString.CopyFrom(value.Value),
                                AccessType = GetAccessType(value.Properties)
                            };

                            resultValues.Add(rawValue);
                        }
                    }
                    // Values are added only after every service is read, so an exception in any
                    // service returns none of the values already collected.
                    response.Success.Values.AddRange(resultValues);
                    return response;
                },
                OnError);

            // Local function passed as the error callback; it maps the exception through
            // GetErrorType.
            GetRawValuesResponse OnError(Exception ex)
            {
                return new GetRawValuesResponse()
                {
                    Error = new GetRawValuesResponse.Types.ErrorData()
                    {
                        ErrorType = GetErrorType(ex)
                    }
                };
            }
        }

        /// <summary>
        /// Reads the listed characteristics one by one; a UUID whose lookup returns null is
        /// skipped, so the response can hold fewer entries than were requested.
        /// </summary>
        public override Task<GetRawValuesResponse> GetRawValues(GetRawValuesRequest request, ServerCallContext context)
        {
            var manager = communicationFacade.GetServices(request.BluetoothOptions).BluetoothConnectionManager;

            return manager.RunWithProfile(request.BluetoothAddress,
                request.Pin, request.KeepAlive,
                context.CancellationToken,
                async profile =>
                {
                    var response = new GetRawValuesResponse()
                    {
                        Success = new GetRawValuesResponse.Types.SuccessData()
                    };


                    var resultValues = new List<RawValueResult>();
                    foreach (var characteristicUuid in request.CharacteristicUuid)
                    {
                      
                        // TryGetRawValue takes no token, so cancellation is checked here before
                        // each read instead.
                        context.CancellationToken.ThrowIfCancellationRequested();
                        
                        var characteristic = await profile.TryGetRawValue(characteristicUuid);
                        if (characteristic != null)
                        {

                            var data = new RawValueResult
                            {
                                CharacteristicUuid = characteristic.Guid.ToString(),
                                Value = Google.Protobuf.ByteString.CopyFrom(characteristic.Value),
                                AccessType = GetAccessType(characteristic.Properties)
                            };

                            resultValues.Add(data);
                        }
                    }
                    response.Success.Values.AddRange(resultValues);
                    return response;
                }, OnError);



            GetRawValuesResponse OnError(Exception ex)
            {
                return new GetRawValuesResponse()
                {
                    Error = new GetRawValuesResponse.Types.ErrorData()
                    {
                        ErrorType = GetErrorType(ex)
                    }
                };
            }
        }

        /// <summary>
        /// Writes each value in request order; the first failing write rethrows, so later values
        /// are not written and earlier ones stay written.
        /// </summary>
        public override async Task<SetValuesResponse> SetRawValues(SetRawValuesRequest request,
            ServerCallContext context)
        {

            Log.Information
                ("Bluetooth characteristic service: Setting {Count} characteristics",
                    request.ValueParameters.Count);

            // An empty list returns success at once, without resolving a manager or connecting to
            // the device.
            if (request.ValueParameters.Count <= 0)
            {
                return new SetValuesResponse
                {
                    Success = new SetValuesResponse.Types.SuccessData()
                };
            }
            
            var manager = communicationFacade.GetServices(request.BluetoothOptions).BluetoothConnectionManager;

            return await manager.RunWithProfile(request.BluetoothAddress,
                request.Pin, request.KeepAlive,
                context.CancellationToken,
                async profile =>
                {
                    var response = new SetValuesResponse()
                    {
                        Success = new SetValuesResponse.Types.SuccessData()
                    };
                    foreach (var param in request.ValueParameters)
                    {
                        try
                        {
                            // With this flag only GattUuidNotFoundException is swallowed, so a
                            // missing characteristic is skipped; any other exception still reaches
                            // the outer catch.
                            if (request.NoErrorIfMissingCharacteristic)
                            {
                                // The cancellation check before each write happens only in this
                                // branch.
                                context.CancellationToken.ThrowIfCancellationRequested();
                                try
                                {
                                    await profile.SetValue(param.CharacteristicUuid, param.Value.ToByteArray());
                                }
                                catch (GattUuidNotFoundException)
                                {
                                }

                            }
                            else
                            {
                                await profile.SetValue(param.CharacteristicUuid, param.Value.ToByteArray());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logs the UUID and the bytes being written, then rethrows with the
                            // original stack so the failure leaves the lambda.
                            Log.Information(ex, 
                                "Exception while setting characteristic {Characteristic} to value {Value} error: {Error}",
                            param.CharacteristicUuid, param.Value.ToByteArray(), ex.Message);

                            throw;
                        }
                     
                    }
                    return response;
                }, OnError);

            // Static local function: it captures nothing and only maps the exception to an error
            // type.
            static SetValuesResponse OnError(Exception ex)
            {
                return new SetValuesResponse()
                {
                    Error = new SetValuesResponse.Types.ErrorData()
                    {
                        ErrorType = GetErrorType(ex)
                    }
                };
            }
        }

       

        /// <summary>
        /// Arms are tried top to bottom and the first match wins, so a listed type that derives
        /// from one listed earlier would never reach its own arm. BluetoothException catches any
        /// exception of that type not matched above, and everything else, including non-Bluetooth
        /// exceptions, becomes InternalError.
        /// </summary>
        private static ErrorType GetErrorType(Exception exception)
        {
            return exception switch
            {
                AccessDeniedException => ErrorType.AccessDenied,
                DeviceUnreachableException => ErrorType.DeviceUnreachable,
                GattOperationFailedException => ErrorType.OperationFailed,
                GattOperationNotSupportedException => ErrorType.NotSupportedOnDevice,
                GattServiceDiscoveryFailedException => ErrorType.GattServicesDiscoveryFailed,
                GattUuidNotFoundException => ErrorType.GattUuidNotFound,
                GattProtocolErrorException => ErrorType.GattProtocolError,
                DeviceUnconnectableException => ErrorType.DeviceNotConnectable,
                GattInsufficientAuthenticationException => ErrorType.InsufficientAuthentication,
                PairingException => ErrorType.PairingError,
                BluetoothException => ErrorType.GeneralBluetoothError,
                _ => ErrorType.InternalError
            };
        }

        /// <summary>
        /// Only the Read and Write flags count and any other flags are ignored. For example, Read
        /// together with Write gives ReadWrite, Write alone gives Write, and flags that include
        /// neither give None.
        /// </summary>
        private AccessType GetAccessType(CharacteristicProperties properties)
        {
            if (properties.HasFlag(CharacteristicProperties.Read))
            {
                if (properties.HasFlag(CharacteristicProperties.Write))
                {
                    return AccessType.ReadWrite;
                }
                else
                {
                    return AccessType.Read;
                }
            }
            else
            {
                if (properties.HasFlag(CharacteristicProperties.Write))
                {
                    return AccessType.Write;
                }
                else
                {
                    return AccessType.None;
                }
            }
        }
    }
}
