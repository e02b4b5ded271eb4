/*
 * Serves gRPC info requests. GetInfo always returns the extended assembly version; when asked, it
 * also returns a zipped app-info package and an encrypted zip of the dongle trace. SetInfo maps
 * the requested logging level onto the global Serilog level switch and ties dongle tracing to that
 * level. Heartbeat only logs the caller. The Bluetooth facade is shared state, and its trace
 * stream is read only while holding the facade's DongleTraceLock.
 */
#nullable enable

using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth;
using jalnodor.DeviceCommunicationService.Info.Interface;

using Grpc.Core;

using Ionic.Zip;

using Serilog;

namespace jalnodor.DeviceCommunicationService.Info
{
    public class InfoService : jalnodor.DeviceCommunicationService.Info.Interface.InfoService.InfoServiceBase
    {
        private readonly BluetoothCommunicationFacade CommunicationFacade;

        public InfoService(BluetoothCommunicationFacade CommunicationFacade)
        {
            this.CommunicationFacade = CommunicationFacade;
        }

        public override async Task<GetInfoResponse> GetInfo(GetInfoRequest request, ServerCallContext context)
        {
            var response = new GetInfoResponse { Version = ThisAssembly.VersionExtended };

            if (request.IncludeFullInfoPackage)
            {
                var additionalAppInfos = new List<(string Name, string Value)>();

                // The dongle version is optional; when the facade returns null, the entry is left
                // out and the request still succeeds.
                var dongleVersion = CommunicationFacade.TryGetDongleVersion();
                if (dongleVersion != null)
                {
                    additionalAppInfos.Add(("Dongle Firmware Version", dongleVersion));
                }

                // CreateAppInfo may return null, and then FullInfoPackageContents stays unset. The
                // maximum log age from the request is passed through unchanged.
                var zipFilePath = await Logging.CreateAppInfo(request.FullInfoPackageLogMaxAgeInDays, additionalAppInfos.ToArray());
                if (zipFilePath is not null)
                {
                    try
                    {
                        response.FullInfoPackageContents = ByteString.CopyFrom(File.ReadAllBytes(zipFilePath));
                    }
                    finally
                    {
                        // The temporary zip is removed after its bytes are copied, even if reading
                        // failed. Delete errors are swallowed so that cleanup cannot turn a filled
                        // response into an error.
                        try { File.Delete(zipFilePath); } catch { }
                    }
                }

                lock (CommunicationFacade.DongleTraceLock)
                {
                    var stream = this.CommunicationFacade.DongleTrace;
                    if (stream is not null)
                    {
                        // The stream is shared, so its position is saved and then rewound to 0 so
                        // the whole trace is zipped. The finally block restores it, so other users
                        // of the stream find it where they left it.
                        var startPos = stream.Position;
                        stream.Position = 0;

                        try
                        {
                            using var zipFile = new ZipFile
                            {
                                Password = "<dongle-trace-zip-password>",
                                Encryption = EncryptionAlgorithm.WinZipAes256,
                            };

                            // The entry's content is read from the stream when Save runs. For that
                            // reason Save must stay inside the lock and before the position is
                            // restored.
                            zipFile.AddEntry("DongleTrace.txt", stream);

                            using var memoryStream = new MemoryStream();
                            zipFile.Save(memoryStream);
                            response.DongleTrace = ByteString.CopyFrom(memoryStream.ToArray());
                        }
                        finally
                        {
                            stream.Position = startPos;
                        }
                    }
                }
            }

            return response;
        }

        public override Task<SetInfoResponse> SetInfo(SetInfoRequest request, ServerCallContext context)
        {
            // Any value not listed, such as an unknown enum number, falls back to
            // Logging.DefaultLoggingLevel.
            var minimumLogLevel = request.LoggingLevel switch
            {
                LoggingLevel.TraceLevel => Serilog.Events.LogEventLevel.Verbose,
                LoggingLevel.DebugLevel => Serilog.Events.LogEventLevel.Debug,
                LoggingLevel.InformationLevel => Serilog.Events.LogEventLevel.Information,
                LoggingLevel.WarningLevel => Serilog.Events.LogEventLevel.Warning,
                LoggingLevel.ErrorLevel => Serilog.Events.LogEventLevel.Error,
                LoggingLevel.FatalLevel => Serilog.Events.LogEventLevel.Fatal,
                _ => Logging.DefaultLoggingLevel
            };

            Logging.LoggingLevelSwitch.MinimumLevel = minimumLogLevel;

            // Only TraceLevel turns dongle tracing on. Every other level, including unmapped ones,
            // turns it off.
            if (request.LoggingLevel == LoggingLevel.TraceLevel)
            {
                CommunicationFacade.EnableDongleTrace();
            }
            else
            {
                CommunicationFacade.DisableDongleTrace();
            }

            return Task.FromResult(new SetInfoResponse());
        }

        public override Task<HeartbeatResponse> Heartbeat(HeartbeatRequest request, ServerCallContext context)
        {
            // Heartbeat has no effect beyond this verbose log entry; the empty response simply
            // completes the call.
            Log.Verbose("Received heartbeat from {Peer}", context.Peer);

            return Task.FromResult(new HeartbeatResponse());
        }
    }
}
