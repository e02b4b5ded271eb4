/*
 * Tests the CAN signal service against a DBC listener fed from a Subject in place of the adapter.
 * A DBC text is uploaded for a token, and a subscription with that token is opened. Frames are
 * then pushed into the subject, and completing it ends the subscription so the written updates can
 * be checked. xUnit builds a fresh instance for each test, so each test gets its own subject,
 * listener and service; this matters because a completed subject carries no more frames.
 */
using System.Reactive.Subjects;
using System.Text;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm.CAN;
using Google.Protobuf;
using jalnodor.DeviceCommunicationService.Can;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Xcp;
using CanSignalService = jalnodor.DeviceCommunicationService.Can.CanSignalService;

namespace jalnodor.DeviceCommunicationService.Tests;

/// <summary>CanSignalService over a DbcListener, as Program joins them; the frames come from a subject instead of the CAN adapter.</summary>
public class CanSignalServiceTests
{
    /// <summary>
    /// Message 256 holds Pressure as 16 little-endian unsigned bits at factor 0.1, and State as the
    /// third byte with the value names Off and On. Message 257 holds a signed Temperature byte.
    /// </summary>
    internal const string Dbc = """
        VERSION ""
        BU_: ECU_FL
        BO_ 256 ECU_FL_WS_INFO: 8 ECU_FL
         SG_ Pressure : 0|16@1+ (0.1,0) [0|6553.5] "kPa" Vector__XXX
         SG_ State : 16|8@1+ (1,0) [0|3] "" Vector__XXX
        BO_ 257 ECU_FL_WS_INFO_2: 8 ECU_FL
         SG_ Temperature : 0|8@1- (1,0) [-40|125] "degC" Vector__XXX
        VAL_ 256 State 0 "Off" 1 "On" ;
        """;

    private readonly Subject<CANFrame> Frames = new();
    private readonly DbcListener Listener;
    private readonly CanSignalService Service;

    public CanSignalServiceTests()
    {
        Listener = new DbcListener(Frames);
        Service = new CanSignalService(Listener);
    }

    private string Upload(string dbc)
    {
        var result = Service.UploadDbcFile(new UploadDbcFileRequest { Contents = ByteString.CopyFromUtf8(dbc) }, new TestCallContext()).Result;
        return result.Success.FileToken;
    }

    /// <summary>Subscribes with the token, sends the frames and ends the frame stream; the updates written.</summary>
    private List<SignalUpdate> Subscribe(string token, params (uint Id, byte[] Data)[] frames)
    {
        var stream = new TestStream<SignalUpdate>();
        // The frames are pushed only after this call returns, and a Subject replays nothing, so
        // they reach the service only if it has subscribed to the listener by then.
        var call = Service.Subscribe(new SubscriptionRequest { DbcFileToken = token }, stream, new TestCallContext());
        var bus = "test";
        foreach (var (id, data) in frames)
            Frames.OnNext(new CANFrame(ref bus, id, data, false, FrameType.CC));
        // Completing the subject is what lets the subscription call finish; without it the
        // five-second wait fails.
        Frames.OnCompleted();
        Assert.True(call.Wait(TimeSpan.FromSeconds(5)));
        return stream.Messages;
    }

    [Fact]
    public void A_frame_of_an_uploaded_dbc_gives_its_decoded_signals()
    {
        var token = Upload(Dbc);

        // Bytes E8 03 read little-endian give 1000, and 1000 times 0.1 is 100.0 kPa; the third
        // byte, 1, maps to On. ID 300 is in no message of the file and adds no update, hence
        // exactly one.
        var updates = Subscribe(token, (256, [0xE8, 0x03, 1, 0, 0, 0, 0, 0]), (300, [1, 2, 3]));

        var signals = Assert.Single(updates).Success.Signals;
        Assert.Equal(["Pressure", "State"], signals.Select(x => x.SignalName));
        Assert.Equal(100.0, signals[0].CurrentValue, 6);
        Assert.Equal(("kPa", "ECU_FL", "ECU_FL_WS_INFO", 256u), (signals[0].Unit, signals[0].DeviceName, signals[0].MessageName, signals[0].CanId));
        Assert.Equal("On", signals[1].CurrentValueAsString);
    }

    [Fact]
    public void A_deleted_token_is_answered_with_an_invalid_token_error()
    {
        var token = Upload(Dbc);
        Service.DeleteDbcFile(new DeleteDbcFileRequest { FileToken = token }, new TestCallContext()).Wait();

        // No frames are sent, so the one update must be the error for the deleted token.
        var update = Assert.Single(Subscribe(token));

        Assert.Equal(SignalUpdate.Types.ErrorData.Types.ErrorType.InvalidToken, update.Error.ErrorType);
    }

    [Fact]
    public void A_file_without_nodes_is_invalid()
    {
        var result = Service.UploadDbcFile(new UploadDbcFileRequest { Contents = ByteString.CopyFromUtf8("VERSION \"\"") }, new TestCallContext()).Result;

        Assert.Equal(UploadDbcFileResult.Types.ErrorData.Types.ErrorType.InvalidFile, result.Error.ErrorType);
    }

    [Fact]
    public void Each_token_decodes_with_its_own_file()
    {
        var first = Upload(Dbc);
        // The second file reuses message ID 256 with another node and signal; decoding with the
        // first token must still give the first file's signals.
        Upload("BU_: OTHER\nBO_ 256 OTHER_MSG: 8 OTHER\n SG_ Other : 0|8@1+ (1,0) [0|255] \"\" Vector__XXX");

        var updates = Subscribe(first, (256, [0xE8, 0x03, 1, 0, 0, 0, 0, 0]));

        Assert.Equal(["Pressure", "State"], Assert.Single(updates).Success.Signals.Select(x => x.SignalName));
    }

    /// <summary>The IDs an ECU read gives move the DBC messages; WS_INFO takes can_ws_info_id, not can_ws_info_2_id.</summary>
    [Fact]
    public void Ids_read_from_the_ecu_move_each_message_to_its_own_characteristic()
    {
        var token = Upload(Dbc);
        // A refused upload comes between the good one and the sync, and the earlier token must
        // still decode afterwards.
        Service.UploadDbcFile(new UploadDbcFileRequest { Contents = ByteString.CopyFromUtf8("VERSION \"\"") }, new TestCallContext()).Wait(); // refused
        var options = XcpUtilities.GetA2LOptions(Encoding.ASCII.GetBytes(XcpTests.A2l)).Force();
        ICharValue Ids(string name, double id)
        {
            var value = CharacteristicValue.createValue(options.DataFile, options.Project.CharDict["config.can.can_adaptor_configs.can_" + name]);
            // The characteristic is a block of four numbers, and only the first carries the ID.
            value.Value = new[] { id, 0, 0, 0 };
            return value;
        }

        // The ws_info_2 block is passed first, so matching goes by characteristic name, not by
        // position: 0x300 moves message 256 and 0x301 moves message 257.
        Listener.SyncDbcFromCharacteristics(XcpUtilities.Location.FL, [Ids("ws_info_2_id", 0x301), Ids("ws_info_id", 0x300)]);
        var updates = Subscribe(token, (0x300, [0xE8, 0x03, 1, 0, 0, 0, 0, 0]));

        Assert.Equal("ECU_FL_WS_INFO", Assert.Single(updates).Success.Signals[0].MessageName);
    }
}
