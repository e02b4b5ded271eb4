/*
 * Writes an S-record image into the flash sector named by the A2L options, holding the
 * per-command-id lock for the whole run. The image is parsed first. A master unlocked for
 * programming through the seed-key DLL then programs the bytes from the sector address and reports
 * progress through the handler.
 */
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using bravelia.ASAP2.XCP;
using bravelia.Comm.CAN;
using bravelia.Comm.XCP;
using bravelia.Helpers;
using static jalnodor.DeviceCommunicationService.Xcp.XcpUtilities;

namespace jalnodor.DeviceCommunicationService.Xcp;

internal static class EcuFlash
{
    public static Result<Unit, XcpError> Flash(A2LOptions a2LOptions, NativeSKDLL seedKeyDll, ICANProvider canProvider, byte[] sRecFile, EventHandler<ProgressArgs> progressHandler)
    {
        var media = GetMedia(a2LOptions);
        lock (GetSyncObject(media.CANIDCmd))
        {
            progressHandler.Invoke(null, new ProgressArgs(0));
            var flashBytesResult = GetFlashBytes(sRecFile, a2LOptions.Sector);

            if (!flashBytesResult.IsSuccess)
            {
                // Passes the parse error through unchanged and only retypes the success side.
                return flashBytesResult.Select(_ => new Unit());
            }

            var flashBytes = flashBytesResult.Force();

            var xcpMasterResult = GetXcpMaster(a2LOptions, canProvider, media, ResourceType.PGM, seedKeyDll);

            return xcpMasterResult.Either(
                master =>
                {
                    // The master is disposed whether programming succeeds or fails.
                    using (master)
                    {
                        if (master.programSync(0, a2LOptions.Sector.Address, flashBytes, progressHandler))
                        {
                            return new Unit();
                        }
                        return Result<Unit, XcpError>.Error(XcpError.FailedToProgramFlashBytes);
                    }
                },
                Result<Unit, XcpError>.Error);
        }
    }
}
