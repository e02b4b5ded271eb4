/*
 * Prepares XCP-on-CAN sessions. An A2L file is parsed into A2LOptions (module, CAN media,
 * protocol, DAQ and program sector), a seed-and-key library is loaded from bytes, and an S-record
 * file is cut down to the program sector's bytes. Most steps report failure as a Result carrying
 * an XcpError, which FromXcpError maps onto the gRPC ErrorType. GetXcpMaster connects with retries
 * and can unlock a resource. A static table assigns CAN ID pairs per Location, and GetSyncObject
 * hands out one lock object per command ID.
 */
#nullable enable

using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Xcp.Interface;

using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.ASAP2.XCP;
using bravelia.Comm;
using bravelia.Comm.CAN;
using bravelia.Comm.XCP;
using bravelia.Helpers;

using System.Buffers;

namespace jalnodor.DeviceCommunicationService.Xcp
{
    public static class XcpUtilities
    {
        /// <summary>
        /// Base IDs for Location.FL; the static constructor numbers the others consecutively: FL
        /// 1800/1804, FR 1801/1805, RL 1802/1806, RR 1803/1807.
        /// </summary>
        internal const uint CanIDCmdFL = 1800u;
        internal const uint CanIDRspFL = 1804u;

        /// <summary>
        /// GetXcpMaster retries Connect while the CmdResult is at or above this value. OK and any
        /// lower error code end the retry loop.
        /// </summary>
        private const int FirstTransportErrorResult = 0x101;
        /// <summary>
        /// This bit in NativeSKDLL.Type must be set for GetSeedKeyDll to accept the library.
        /// </summary>
        private const int XcpSeedKeySupportFlag = 2;

        /// <summary>
        /// Lock objects keyed by command CAN ID. The dictionary itself is guarded by locking on it.
        /// </summary>
        private static Dictionary<uint, object> XCPAccessLocks = new Dictionary<uint, object>();

        /// <summary>
        /// Returns the same object for the same cmdId on every call and creates it on first use.
        /// Callers that lock on it therefore serialize all work for that ID.
        /// </summary>
        internal static object GetSyncObject(uint cmdId)
        {
            lock (XCPAccessLocks)
            {
                if (!XCPAccessLocks.TryGetValue(cmdId, out var syncObject))
                {
                    XCPAccessLocks[cmdId] = syncObject = new object();
                }
                return syncObject;
            }
        }

        /// <summary>
        /// Values outside the listed cases map to ErrorType.Unknown.
        /// </summary>
        public static ErrorType FromXcpError(XcpError xcpError)
        {
            return xcpError switch
            {
                XcpError.FailedToReadA2lFile => ErrorType.FailedToReadA2LFile,
                XcpError.NoXcpOnCanMediaDefined => ErrorType.NoXcpOnCanMediaDefined,
                XcpError.NoXcpPgmSectionDefined => ErrorType.NoXcpPgmSectionDefined,
                XcpError.SeedKeyFileNotSupportsXcp => ErrorType.SeedKeyFileNotSupportsXcp,
                XcpError.EcuIsNotConnected => ErrorType.EcuIsNotConnected,
                XcpError.FailedToConnectXcpSession => ErrorType.FailedToConnectXcpSession,
                XcpError.FailedToUnlockEcu => ErrorType.FailedToUnlockEcu,
                XcpError.FailedToReadCharacteristics => ErrorType.FailedToReadCharacteristics,
                XcpError.NotAllCharacteristicsWasRead => ErrorType.NotAllCharacteristicsWasRead,
                XcpError.FailedToWriteCharacteristics => ErrorType.FailedToWriteCharacteristics,
                XcpError.PartiallyFailedToWriteCharacteristics => ErrorType.PartiallyFailedToWriteCharacteristics,
                XcpError.NotAllCharacteristicsWasWritten => ErrorType.NotAllCharacteristicsWasWritten,
                XcpError.FailedToReadSRecFileOrFlashSector => ErrorType.FailedToReadSRecFileOrFlashSector,
                XcpError.FailedToProgramFlashBytes => ErrorType.FailedToProgramFlashBytes,
                _ => ErrorType.Unknown
            };
        }

        /// <summary>
        /// IDs above the 11-bit standard CAN range (0x7FF) get bit 31 set. For example, 0x800
        /// becomes 0x80000800, while 1800 (0x708) is returned unchanged.
        /// </summary>
        internal static uint BuildCANId(uint id)
        {
            if (id > 0x7FFu)
            {
                return id | 0x80000000u;
            }
            return id;
        }

        /// <summary>
        /// The checks run in order, and each missing piece returns its own error: the A2L must
        /// parse, must contain an XCP_ON_CAN interface (the first one found is used), and its
        /// program section must yield a sector.
        /// </summary>
        public static Result<A2LOptions, XcpError> GetA2LOptions(byte[] a2lFile)
        {
            using var parser = new A2LParser();
            if (!parser.parse(new MemoryStream(a2lFile), false, null, false))
            {
                return Result<A2LOptions, XcpError>.Error(XcpError.FailedToReadA2lFile);
            }

            var module = parser.Project.getNode<A2LMODULE>(false);
            var media = module.getXCPInterfaces().FirstOrDefault(x => x.Type == A2LType.XCP_ON_CAN) as A2LXCP_ON_CAN;
            if (media is null)
            {
                return Result<A2LOptions, XcpError>.Error(XcpError.NoXcpOnCanMediaDefined);
            }

            media.getSettings(out var protocol, out _, out _, out var daq, out var pgm);

            // pgm is null when the media has no program section, and that case also ends in
            // NoXcpPgmSectionDefined.
            var sector = pgm?.getNode<A2LXCP_SECTOR>(false);
            if (sector is not null)
            {
                return new A2LOptions(module, media, protocol, daq, sector);
            }

            return Result<A2LOptions, XcpError>.Error(XcpError.NoXcpPgmSectionDefined);
        }

        /// <summary>
        /// Copies the A2L media but replaces its command and response IDs with the pair assigned to
        /// the options' Location. The shared table is read under its lock. A Location outside
        /// FL..RR has no entry, so the indexer throws KeyNotFoundException.
        /// </summary>
        internal static A2LXCP_ON_CAN GetMedia(A2LOptions a2l)
        {
            lock (A2LOptions.XcpIDs)
            {
                var ids = A2LOptions.XcpIDs[a2l.Location];
                return new A2LXCP_ON_CAN(a2l.XcpMedia) { CANIDCmd = ids.Item1, CANIDResp = ids.Item2 };
            }
        }

        /// <summary>
        /// Builds a manual-connect master with default requests suppressed, then retries Connect as
        /// described at the deadline. PGM uses the user-defined connect mode. With no resource, the
        /// connected master is returned as is. Otherwise a seed-and-key library is required and the
        /// resource is unlocked. Each error return, and the throw for a missing library, disposes
        /// the master first.
        /// </summary>
        public static Result<XCPMaster, XcpError> GetXcpMaster(A2LOptions a2LOptions, ICANProvider canProvider, A2LXCP_ON_CAN media, ResourceType resource = default, NativeSKDLL? seedKeyDll = null)
        {
            var xcpMaster = new XCPMaster(ConnectBehaviourType.Manual, canProvider, media, a2LOptions.Protocol, a2LOptions.Daq, null, null, null, null)
            {
                PreventDefaultRequests = true
            };

            var connectMode = resource == ResourceType.PGM ? ConnectMode.UserDefined : ConnectMode.Normal;
            var result = CmdResult.ERR_GENERIC;
            // TickCount64 counts milliseconds, so a Timings[0] of 2000 allows about two seconds of
            // attempts. Because the deadline is checked before each attempt, a value of 0 makes no
            // attempt, and result stays ERR_GENERIC.
            var deadline = Environment.TickCount64 + a2LOptions.Protocol.Timings[0];

            do
            {
                if (Environment.TickCount64 >= deadline)
                {
                    break;
                }
                result = xcpMaster.Connect(connectMode, out _);
            } while ((int)result >= FirstTransportErrorResult);

            if (result != CmdResult.OK)
            {
                xcpMaster.Dispose();
                return Result<XCPMaster, XcpError>.Error(XcpError.FailedToConnectXcpSession);
            }

            // The default ResourceType means no unlock was requested.
            if (resource == default)
            {
                return xcpMaster;
            }

            if (seedKeyDll is null)
            {
                xcpMaster.Dispose();
                throw new ArgumentException("Seed&Key is missing");
            }

            // The status is built locally rather than read from the ECU, with the requested
            // resource as its protection state.
            var status = new RespGetStatus { ResourceProtectionState = resource };
            if (xcpMaster.unlockECU(status, seedKeyDll, resource) != CmdResult.OK)
            {
                xcpMaster.Dispose();
                return Result<XCPMaster, XcpError>.Error(XcpError.FailedToUnlockEcu);
            }

            return xcpMaster;
        }

        /// <summary>
        /// NativeSKDLL loads from a path, so the bytes are first written to a new temporary file.
        /// The library is returned only if its Type has the XCP support bit.
        /// </summary>
        public static Result<NativeSKDLL, XcpError> GetSeedKeyDll(byte[] seedKeyFile)
        {
            var tempFilePath = Path.GetTempFileName();
            File.WriteAllBytes(tempFilePath, seedKeyFile);

            var seedKeyDll = new NativeSKDLL(tempFilePath);
            if (((int)seedKeyDll.Type & XcpSeedKeySupportFlag) != 0)
            {
                return seedKeyDll;
            }

            return Result<NativeSKDLL, XcpError>.Error(XcpError.SeedKeyFileNotSupportsXcp);
        }

        /// <summary>
        /// Loads the S-record data, finds the memory segment that covers the sector, and returns
        /// the sector's bytes. An empty file or one with no covering segment returns
        /// FailedToReadSRecFileOrFlashSector.
        /// </summary>
        public static Result<byte[], XcpError> GetFlashBytes(byte[] sRecFile, A2LXCP_SECTOR sector)
        {
            using var dataFile = new DataFileS19(null, null);

            using (var stream = new MemoryStream(sRecFile))
            {
                dataFile.load(stream);
            }

            MemorySegment? segment;
            if (dataFile.SegmentList.Count == 0
                || (segment = dataFile.SegmentList.findMemSeg(sector.Address, (int)sector.Length)) is null)
            {
                return Result<byte[], XcpError>.Error(XcpError.FailedToReadSRecFileOrFlashSector);
            }

            // The length is clipped to what the segment holds past the sector start. Example: a
            // segment at 0x1000 of size 0x800 and a sector at 0x1200 of length 0x1000 give offset
            // 0x200 and length min(0x1000, 0x600) = 0x600.
            var offset = sector.Address - segment.Address;
            var length = (uint)Math.Min((long)sector.Length, segment.Size - offset);

            return segment.getDataBytes(sector.Address, length);
        }

        /// <summary>
        /// Holds the parsed A2L settings. It also derives the owning project, the Location, and an
        /// S19 data file seeded with the module's initial memory segments.
        /// </summary>
        public record A2LOptions(A2LMODULE Module, A2LXCP_ON_CAN XcpMedia, A2LXCP_PROTOCOL_LAYER Protocol, A2LXCP_DAQ Daq, A2LXCP_SECTOR Sector)
        {
            internal static readonly Dictionary<Location, Tuple<uint, uint>> XcpIDs = new Dictionary<Location, Tuple<uint, uint>>();

            internal readonly A2LPROJECT Project = Module.getParent<A2LPROJECT>();
            /// <summary>
            /// The Location is the command ID's distance from CanIDCmdFL; for example, 1802 gives
            /// RL. A command ID below 1800 wraps around as uint, giving a Location with no table
            /// entry.
            /// </summary>
            internal readonly Location Location = (Location)(XcpMedia.CANIDCmd - CanIDCmdFL);
            internal readonly IDataFile DataFile = new DataFileS19(null, Module.createInitialMemorySegments(false));

            /// <summary>
            /// Runs once per process, before XcpIDs is first used, and fills the table for FL
            /// through RR.
            /// </summary>
            static A2LOptions()
            {
                lock (XcpIDs)
                {
                    var cmdId = CanIDCmdFL;
                    var rspId = CanIDRspFL;
                    for (var location = XcpUtilities.Location.FL; location <= XcpUtilities.Location.RR; location++)
                    {
                        XcpIDs[location] = new Tuple<uint, uint>(cmdId++, rspId++);
                    }
                }
            }
        }

        public enum XcpError
        {
            FailedToReadA2lFile,
            NoXcpOnCanMediaDefined,
            NoXcpPgmSectionDefined,
            SeedKeyFileNotSupportsXcp,
            EcuIsNotConnected,
            FailedToConnectXcpSession,
            FailedToUnlockEcu,
            FailedToReadCharacteristics,
            NotAllCharacteristicsWasRead,
            FailedToWriteCharacteristics,
            PartiallyFailedToWriteCharacteristics,
            NotAllCharacteristicsWasWritten,
            FailedToReadSRecFileOrFlashSector,
            FailedToProgramFlashBytes
        }

        /// <summary>
        /// The order matters: each value equals its offset from CanIDCmdFL, and the static
        /// constructor iterates from FL to RR.
        /// </summary>
        internal enum Location
        {
            FL,
            FR,
            RL,
            RR
        }
    }
}
