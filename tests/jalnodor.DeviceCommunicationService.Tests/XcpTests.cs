/*
 * Tests the XCP side of the service. The file upload service parses an A2L text and keeps it under
 * a token, and the characteristic service reads that token's characteristics. ECU discovery runs
 * against the CAN double that plays an ECU. The CAN signal tests also use this A2L to build the ID
 * characteristics they sync.
 */
using Google.Protobuf;
using jalnodor.DeviceCommunicationService.Can;
using jalnodor.DeviceCommunicationService.Xcp;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using EcuCharacteristicService = jalnodor.DeviceCommunicationService.Xcp.EcuCharacteristicService;
using EcuFileUploadService = jalnodor.DeviceCommunicationService.Xcp.EcuFileUploadService;

namespace jalnodor.DeviceCommunicationService.Tests;

public class XcpTests
{
    /// <summary>
    /// It has a one-byte pressure limit scaled by 0.5 into kPa with limits 20 to 120, and an
    /// eight-character name. It also has two four-element ID blocks: ws_info_2_id is read-only, and
    /// ws_info_id has the lower limit 256.
    /// </summary>
    internal const string A2l = """
        ASAP2_VERSION 1 61
        /begin PROJECT P ""
         /begin MODULE M ""
          /begin MOD_PAR ""
           /begin MEMORY_SEGMENT Cal "" DATA RAM INTERN 0x1000 0x100 -1 -1 -1 -1 -1 /end MEMORY_SEGMENT
          /end MOD_PAR
          /begin RECORD_LAYOUT RL_U8 FNC_VALUES 1 UBYTE ROW_DIR DIRECT /end RECORD_LAYOUT
          /begin RECORD_LAYOUT RL_U32 FNC_VALUES 1 ULONG ROW_DIR DIRECT /end RECORD_LAYOUT
          /begin COMPU_METHOD CM_Pressure "" LINEAR "%6.1" "kPa" COEFFS_LINEAR 0.5 0 /end COMPU_METHOD
          /begin CHARACTERISTIC config.pressure_limit "Pressure limit" VALUE 0x1000 RL_U8 0 CM_Pressure 20 120 /end CHARACTERISTIC
          /begin CHARACTERISTIC config.name "Wheel name" ASCII 0x1010 RL_U8 0 NO_COMPU_METHOD 0 255 NUMBER 8 /end CHARACTERISTIC
          /begin CHARACTERISTIC config.can.can_adaptor_configs.can_ws_info_2_id "" VAL_BLK 0x1020 RL_U32 0 NO_COMPU_METHOD 0 4294967295 NUMBER 4 READ_ONLY /end CHARACTERISTIC
          /begin CHARACTERISTIC config.can.can_adaptor_configs.can_ws_info_id "" VAL_BLK 0x1030 RL_U32 0 NO_COMPU_METHOD 256 4294967295 NUMBER 4 /end CHARACTERISTIC
          /begin IF_DATA XCP
           /begin PROTOCOL_LAYER 0x0100 100 100 100 100 100 100 100 8 8 BYTE_ORDER_MSB_LAST ADDRESS_GRANULARITY_BYTE /end PROTOCOL_LAYER
           /begin PGM PGM_MODE_ABSOLUTE 1 0 /begin SECTOR "Flash" 0 0x8000 0x1000 0 0 0 /end SECTOR /end PGM
           /begin XCP_ON_CAN 0x0100 CAN_ID_MASTER 0x708 CAN_ID_SLAVE 0x70C BAUDRATE 500000 /end XCP_ON_CAN
          /end IF_DATA
         /end MODULE
        /end PROJECT
        """;

    /// <summary>
    /// The same upload service is handed to the characteristic service, so the tokens it gives out
    /// resolve there.
    /// </summary>
    private readonly EcuFileUploadService Files = new();

    private UploadFileResult Upload(string a2l) =>
        Files.UploadFile(new UploadFileRequest { Contents = ByteString.CopyFromUtf8(a2l), FileType = UploadFileRequest.Types.FileType.A2L }, new TestCallContext()).Result;

    /// <summary>Program builds it with the CAN listener, which a default read does not use (it cannot be built without WMI).</summary>
    [Fact]
    public void The_default_read_of_an_uploaded_a2l_gives_its_lower_limits()
    {
        var token = Upload(A2l).Success.FileToken;
        // The listener is built over a stream that never emits, since a default read takes no
        // frames.
        var service = new EcuCharacteristicService(null!, new DbcListener(System.Reactive.Linq.Observable.Never<bravelia.Comm.CAN.CANFrame>()), Files);

        var response = service.ReadCharacteristics(new ReadCharacteristicsRequest { FileToken = token, RequestType = ReadCharacteristicsRequest.Types.RequestType.Default }, new TestCallContext()).Result;

        var values = response.Success.Characteristics.ToDictionary(x => x.Name);
        // A default read gives each value its lower limit. The pressure limit is 20 within its
        // range of 20 to 120, the name is an empty string, and each element of ws_info_id is 256.
        Assert.Equal((20.0, 20.0, 120.0, "kPa", "Pressure limit", false),
            (values["config.pressure_limit"].Number, values["config.pressure_limit"].Min, values["config.pressure_limit"].Max,
             values["config.pressure_limit"].Unit, values["config.pressure_limit"].Description, values["config.pressure_limit"].Readonly));
        Assert.Equal("", values["config.name"].Ascii);
        Assert.Equal([256.0, 256, 256, 256], values["config.can.can_adaptor_configs.can_ws_info_id"].ValBlk.Value);
        Assert.True(values["config.can.can_adaptor_configs.can_ws_info_2_id"].Readonly);
    }

    [Theory]
    [InlineData("no a2l")]
    [InlineData("/begin PROJECT P \"\" /begin MODULE M \"\" /end MODULE /end PROJECT")]
    public void An_a2l_that_cannot_be_read_or_has_no_xcp_on_can_is_invalid(string a2l)
    {
        Assert.Equal(UploadFileResult.Types.ErrorData.Types.ErrorType.InvalidFile, Upload(a2l).Error.ErrorType);
    }

    /// <summary>The ECU's ID text is major_minor_build_location; the location is FL, FR, RL, RR or 0 to 3.</summary>
    [Theory]
    [InlineData("4_1_7_FR", 1801u, 1)]
    [InlineData("4_1_7_3", 1803u, 3)]
    [InlineData("4_1_7_12", 1801u, -1)]
    public void Discover_reads_version_and_location_from_the_ecu_id_text(string idText, uint cmdId, int location)
    {
        var results = new List<DiscoverResponse.Types.ECUResult>();

        // The response ID is the command ID plus four. The broadcast ID 0x7F0 differs from each
        // command ID, so the double answers it as the slave ID broadcast.
        var result = EcuDiscover.Execute(new TestEcuBus(cmdId, cmdId + 4, idText), new DiscoverRequest { BroadcastId = 0x7F0, Timeout = 200 }, results);

        Assert.Equal(DiscoverResponse.Types.DiscoverResult.Success, result);
        if (location < 0)
        {
            Assert.Empty(results);
            return;
        }
        var ecu = Assert.Single(results);
        // The text 4_1_7 gives major 4, minor 1 and build 7.
        Assert.Equal((location, 4u, 1u, 7u, cmdId, cmdId + 4), (ecu.Location, ecu.Major, ecu.Minor, ecu.Build, ecu.CmdID, ecu.RspID));
    }
}
