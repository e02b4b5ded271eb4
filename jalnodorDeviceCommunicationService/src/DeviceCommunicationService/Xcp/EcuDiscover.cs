/*
 * Finds XCP slaves on a CAN bus and records the command and response CAN ids each one answers on.
 * Execute asks a broadcast master for id pairs, then connects to all pairs in parallel, and
 * ConnectToSlave parses each slave's ASCII id text into a version and a location. A second
 * parallel pass tries fixed per-location ids for any location still unfound. The found pairs are
 * then written into the shared XcpIDs table.
 */
using System.Text.RegularExpressions;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using bravelia.ASAP2.XCP;
using bravelia.Comm;
using bravelia.Comm.CAN;
using bravelia.Comm.XCP;

namespace jalnodor.DeviceCommunicationService.Xcp;

internal static class EcuDiscover
{
    /// <summary>
    /// Matches three underscore-separated numbers and then a location. For example, "1_2_30_FL"
    /// gives major 1, minor 2, build 30 and location FL. "1_2_30_12" does not match, because the
    /// lookahead rejects the digit that follows "1".
    /// </summary>
    private static readonly Regex IdMatcher = new Regex(@"(\d+)_(\d+)_(\d+)_(FL|FR|RL|RR|[0-3])(?!\d)");

    private static readonly A2LXCP_PROTOCOL_LAYER protocol = new A2LXCP_PROTOCOL_LAYER
    {
        Timings = Enumerable.Repeat((ushort)100, 7).ToArray(),
        MaxCTO = 8,
        MaxDTO = 8,
        OptionalCmds =
        {
            "GET_ID"
        },
        CommModesSupported = new XCPCommModes { CommMode = XCP_BLOCK_MODE.INTERLEAVED, MaxBS = 255 }
    };

    static private DiscoverResponse.Types.ECUResult? ConnectToSlave(XCPMaster xcp)
    {
        try
        {
            if (xcp.Connect(ConnectMode.Normal, out _) == CmdResult.ACK)
            {
                if (xcp.getID(GetIDType.ASCIIText, out var ecuIdRaw))
                {
                    var ecuId = System.Text.Encoding.ASCII.GetString(ecuIdRaw);
                    var match = IdMatcher.Match(ecuId);
                    // A digit location such as "2" also parses, since Enum.TryParse accepts
                    // numeric text.
                    if (match.Success
                         && Enum.TryParse<XcpUtilities.Location>(match.Groups[4].Value, out var location))
                    {
                        return new DiscoverResponse.Types.ECUResult
                        {
                            Location = ((int)location),
                            Major = uint.Parse(match.Groups[1].Value),
                            Minor = uint.Parse(match.Groups[2].Value),
                            Build = uint.Parse(match.Groups[3].Value),
                        };
                    }
                }
                // Runs only when the id text is missing or does not match. On success, Disconnect
                // is not called here, and the connection is left to the caller's using block.
                xcp.Disconnect();
            }
            return null;
        }
        catch
        {
            // Any exception from connecting or reading the id counts as no slave at this id pair.
            return null;
        }
    }

    internal static DiscoverResponse.Types.DiscoverResult Execute(ICANProvider provider, DiscoverRequest request, List<DiscoverResponse.Types.ECUResult> ecuResults)
    {
        if (provider == null)
        {
            return DiscoverResponse.Types.DiscoverResult.ProviderMissing;
        }

        var canParameters = new A2LXCP_ON_CAN
        {
            CANIDBroadcast = XcpUtilities.BuildCANId(request.BroadcastId)
        };

        // Timeouts below 200 are raised, so 50 becomes 200 while 1000 stays 1000.
        var timeout = (ushort)Math.Max(200, request.Timeout);
        protocol.Timings = Enumerable.Repeat(timeout, 7).ToArray();

        Dictionary<uint, uint> cmdIdRspIdMapping;
        using (var xcp = new XCPMaster(ConnectBehaviourType.Manual, provider, canParameters, protocol) { PreventDefaultRequests = true })
        {
            if (xcp.getSlaveIDs(provider, out var cmdRspIdentifierPairs, timeout) != CmdResult.ACK)
            {
                return DiscoverResponse.Types.DiscoverResult.NoResponse;
            }

            // A command id reported twice would make ToDictionary throw.
            cmdIdRspIdMapping = cmdRspIdentifierPairs.ToDictionary(kvp => kvp.Item1, kvp => kvp.Item2);
        }

        var discoverTasks = new List<Task>(cmdIdRspIdMapping.Select(x => Task.Factory.StartNew(() => discoverUsingCanIds(x.Key, x.Value)))).ToArray();
        Task.WaitAll(discoverTasks);

        cmdIdRspIdMapping.Clear();
        // Fallback ids are built by offset: if index 2 is unfound, it tries CanIDCmdFL + 2 and
        // CanIDRspFL + 2.
        for (var location = 0; location < 4; location++)
        {
            if (!ecuResults.Any(x => x.Location == location))
            {
                cmdIdRspIdMapping.Add(XcpUtilities.CanIDCmdFL + (uint)location, XcpUtilities.CanIDRspFL + (uint)location);
            }
        }

        discoverTasks = new List<Task>(cmdIdRspIdMapping.Select(x => Task.Factory.StartNew(() => discoverUsingCanIds(x.Key, x.Value)))).ToArray();
        Task.WaitAll(discoverTasks);

        lock (XcpUtilities.A2LOptions.XcpIDs)
        {
            foreach (var ecuResult in ecuResults)
            {
                XcpUtilities.A2LOptions.XcpIDs[(XcpUtilities.Location)ecuResult.Location] = new Tuple<uint, uint>(ecuResult.CmdID, ecuResult.RspID);
            }
        }

        // Success is returned even if no slave accepted a connection, as long as the broadcast was
        // acknowledged.
        return DiscoverResponse.Types.DiscoverResult.Success;


        void discoverUsingCanIds(uint cmdId, uint rspId)
        {
            // Takes the same sync object that EcuFlash locks for its command id, so both paths
            // wait on each other for that id.
            lock (XcpUtilities.GetSyncObject(cmdId))
            {
                var canParams = new A2LXCP_ON_CAN
                {
                    CANIDCmd = cmdId,
                    CANIDResp = rspId
                };

                var xcp = new XCPMaster(ConnectBehaviourType.Manual, provider, canParams, protocol) { PreventDefaultRequests = true };
                using (xcp)
                {
                    var ecuResult = ConnectToSlave(xcp);
                    if (ecuResult != null)
                    {
                        ecuResult.CmdID = cmdId;
                        ecuResult.RspID = rspId;

                        // Tasks add to the caller's list concurrently, so it is locked. The list
                        // is appended to and never cleared.
                        lock (ecuResults)
                        {
                            ecuResults.Add(ecuResult);
                        }
                    }
                }
            }
        }
    }
}
