/*
 * Exposes over-the-air firmware updates as three gRPC calls that share one token-to-path map.
 * UploadFile writes the uploaded bytes to a temporary file and returns a new GUID token for it.
 * Update looks that token up, opens the device through the connection manager chosen by the
 * request's Bluetooth options, and streams progress, plain messages or an error to the client.
 * DeleteFile removes the file and its token, so a client uploads first, runs updates with the
 * token, then deletes it. Failures come back as error data in the result, except stream writes
 * that fail while the call is not cancelled, which are rethrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Grpc.Core;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using caldatix.Common.IO.Bluetooth.BlueGecko;
using caldatix.Common.IO.Bluetooth.Exceptions;
using caldatix.Common.IO.Bluetooth.BlueGecko.Exceptions;
using System.Collections.Generic;
using System.Reactive;
using caldatix.Common.Utilities.File;

namespace jalnodor.DeviceCommunicationService.Bluetooth
{
    public class BlueGeckoOtaUpdateService : Interface.BlueGeckoOtaUpdateService.BlueGeckoOtaUpdateServiceBase
    {
        private BluetoothCommunicationFacade BluetoothCommunicationFacade;
        /// <summary>
        /// Maps each token handed out by UploadFile to its temporary file path. Entries are added
        /// only by UploadFile and removed only by DeleteFile, so a file stays on disk, and stays
        /// usable by any number of updates, until the client deletes it.
        /// </summary>
        private readonly IDictionary<string, string> TokenToFile;

        public BlueGeckoOtaUpdateService(BluetoothCommunicationFacade CommunicationFacade)
        {
            BluetoothCommunicationFacade = CommunicationFacade;
            TokenToFile = new Dictionary<string, string>();
        }

        public override Task<UploadFileResult> UploadFile(UploadFileRequest request, ServerCallContext context)
        {
            var result = new UploadFileResult();

            // Any exception from creating, writing or registering the file is reported as
            // FileError, and no token is returned.
            try
            {
                // GetTempFileName creates a new empty file with a unique name, which WriteAllBytes
                // then overwrites with the uploaded contents.
                var tempFilePath = Path.GetTempFileName();

                File.WriteAllBytes(tempFilePath, request.Contents.ToByteArray());

                // A fresh GUID string keys the file, so the token the client sees holds no part of
                // the path.
                var fileToken = Guid.NewGuid().ToString();

                TokenToFile.Add(fileToken, tempFilePath);

                result.Success = new UploadFileResult.Types.SuccessData()
                {
                    FileToken = fileToken
                };
            }
            catch (Exception exception)
            {
                result.Error = new UploadFileResult.Types.ErrorData()
                {
                    ErrorType = UploadFileResult.Types.ErrorData.Types.ErrorType.FileError
                };
            }

            return Task.FromResult(result);
        }

        public override Task<DeleteFileResult> DeleteFile(DeleteFileRequest request, ServerCallContext context)
        {
            var result = new DeleteFileResult();

            // An unknown or already deleted token skips straight to success, so deleting the same
            // token twice reports success both times.
            if (TokenToFile.ContainsKey(request.FileToken))
            {
                try
                {
                    File.Delete(TokenToFile[request.FileToken]);
                    // The token is dropped only after the delete succeeds; if File.Delete throws,
                    // the entry remains and the same token can be deleted again later.
                    TokenToFile.Remove(request.FileToken);
                }
                catch (Exception exception)
                {
                    result.Error = new DeleteFileResult.Types.ErrorData()
                    {
                        ErrorType = DeleteFileResult.Types.ErrorData.Types.ErrorType.FileError
                    };

                    // Returning early means an error result never also gets success data.
                    return Task.FromResult(result);
                }
            }

            result.Success = new DeleteFileResult.Types.SuccessData();

            return Task.FromResult(result);
        }

        public override async Task Update(UpdateRequest request, IServerStreamWriter<UpdateProgress> responseStream, ServerCallContext context)
        {
            Serilog.Log.Information("Starting firmware update");

            // The connection manager is fetched before the token check, so it is obtained even for
            // a request that then fails with ArgumentError.
            var connectionManager = BluetoothCommunicationFacade.GetServices(request.BluetoothOptions).BluetoothConnectionManager;

            // One ErrorData holder serves both the unknown-token path and the exception callback
            // below.
            var errorProgress = new UpdateProgress();

            // An unknown token is reported as a single ArgumentError message and the call ends
            // without opening the device.
            if (!TokenToFile.ContainsKey(request.FileToken))
            {
                errorProgress.Error = new UpdateProgress.Types.ErrorData()
                {
                    ErrorType = UpdateProgress.Types.ErrorData.Types.ErrorType.ArgumentError
                };

                try
                {
                    await responseStream.WriteAsync(errorProgress);
                }
                catch
                {
                    if (!context.CancellationToken.IsCancellationRequested)
                    {
                        // rethrow any exceptions from writes that were not related to a cancellation
                        throw;
                    }
                }

                return;
            }

            // The first lambda performs the update on the opened device, the second turns an
            // exception into an error message, and the third forwards plain text messages; all
            // three write to the same response stream.
            await connectionManager.RunWithDevice(request.BluetoothAddress, request.Pin, false, context.CancellationToken,
                async (remoteDevice) =>
                {
                    var device = new GeckoBleDevice(remoteDevice, SerilogBf1Logger.Make());

                    await device.Initialise();

                    var updater = new GeckoBleOtaUpdater(device, new FileLoader(), SerilogBf1Logger.Make());

                    // The subscription is disposed when this lambda exits, after updater.Update
                    // finishes or throws, so no progress is written once the update step has
                    // ended.
                    using var _ = updater.StateUpdates.Subscribe((updateStatus) =>
                    {
                        // Percentage is computed in decimal and rounded with the default to-even
                        // rule: Current 37 of Total 200 gives 18.5, which rounds to 18, and 50 of
                        // 200 gives 25. Three states get fixed text; any other state is sent as
                        // its enum name.
                        var update = new UpdateProgress
                        {
                            Success = new UpdateProgress.Types.SuccessData
                            {
                                Percentage = (uint)Math.Round((decimal)updateStatus.Current / (decimal)updateStatus.Total * 100),
                                Message = updateStatus.State switch
                                {
                                    UpdateState.Uploading => "Uploading firmware...",
                                    UpdateState.UploadComplete => "Upload complete",
                                    UpdateState.UploadFailed => "Upload failed",
                                    _ => updateStatus.State.ToString()
                                },
                            }
                        };

                        try
                        {
                            // Any write failure, including the AggregateException that Wait wraps
                            // it in, lands in the bare catch below; if the call is not cancelled
                            // it is rethrown out of the subscription callback.
                            responseStream.WriteAsync(update).Wait();
                        }
                        catch
                        {
                            if (!context.CancellationToken.IsCancellationRequested)
                            {
                                // rethrow any exceptions from writes that were not related to a cancellation
                                throw;
                            }
                        }
                    });

                    // The path registered at upload is handed to the updater together with the
                    // call's cancellation token, so the updater receives the client's
                    // cancellation.
                    await updater.Update(TokenToFile[request.FileToken], context.CancellationToken);
                    return Unit.Default;
                },
                async (exception) =>
                {
                    // GetErrorType picks the error kind; an exception type it does not list
                    // becomes None.
                    errorProgress.Error = new UpdateProgress.Types.ErrorData()
                    {
                        ErrorType = GetErrorType(exception)
                    };

                    try
                    {
                        await responseStream.WriteAsync(errorProgress);
                    }
                    catch
                    {
                        if (!context.CancellationToken.IsCancellationRequested)
                        {
                            // rethrow any exceptions from writes that were not related to a cancellation
                            throw;
                        }
                    }

                    return Unit.Default;
                },
                (message) =>
                {
                    try
                    {
                        // Waited on, as the progress writes above are, so writes do not overlap
                        // and a failure reaches the catch.
                        responseStream.WriteAsync(
                            new UpdateProgress
                            {
                                Success = new UpdateProgress.Types.SuccessData
                                {
                                    Message = message
                                }
                            }
                        ).Wait();
                    }
                    catch
                    {
                        if (!context.CancellationToken.IsCancellationRequested)
                        {
                            // rethrow any exceptions from writes that were not related to a cancellation
                            throw;
                        }
                    }
                }
            );
        }

        /// <summary>
        /// Switch arms are tested top to bottom and the first type match wins, so
        /// BluetoothException, near the end, is chosen only when no arm above matched, and any
        /// other exception maps to None. A new arm must go before any arm for a type it derives
        /// from, or it is never reached.
        /// </summary>
        private static UpdateProgress.Types.ErrorData.Types.ErrorType GetErrorType(Exception exception)
        {
            return exception switch
            {
                AccessDeniedException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattTimeoutError,
                DeviceUnreachableException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattDeviceError,
                GattOperationFailedException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattOperationError,
                GattOperationNotSupportedException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattOperationNotSupportedError,
                GattServiceDiscoveryFailedException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattServiceDiscoveryError,
                GattUuidNotFoundException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattServiceUuidNotFoundError,
                GattProtocolErrorException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattProtocolError,
                BlueGeckoException => UpdateProgress.Types.ErrorData.Types.ErrorType.BluegeckoError,
                DeviceUnconnectableException => UpdateProgress.Types.ErrorData.Types.ErrorType.DeviceUnconnectableError,
                GattInsufficientAuthenticationException => UpdateProgress.Types.ErrorData.Types.ErrorType.GattInsufficientAuthenticationError,
                PairingException => UpdateProgress.Types.ErrorData.Types.ErrorType.BlePairingError,
                BluetoothException => UpdateProgress.Types.ErrorData.Types.ErrorType.BluetoothError,
                _ => UpdateProgress.Types.ErrorData.Types.ErrorType.None
            };
        }
    }
}
