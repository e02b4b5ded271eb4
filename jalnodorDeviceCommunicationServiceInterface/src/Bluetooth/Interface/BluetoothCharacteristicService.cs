/*
 * Defines the Protocol Buffers schema descriptor for a Bluetooth characteristic service and the
 * wire-format message class for a disconnect request. The static reflection holder builds one file
 * descriptor from embedded serialized bytes and binds each schema message and enum to a CLR type,
 * so every message's Descriptor property can index into it. DisconnectFromSensorRequest carries a
 * 64-bit device address and an optional BluetoothRequestOptions sub-message. It implements
 * copying, equality, hashing, size calculation, serialization and parsing, and unrecognized fields
 * are kept so they survive a parse-then-write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace jalnodor.DeviceCommunicationService.Bluetooth.Interface {

  /// <summary>Holder for reflection information generated from BluetoothCharacteristicService.proto</summary>
  public static class BluetoothCharacteristicServiceReflection {

    #region Descriptor
    /// <summary>
    /// Set once by the static constructor and never reassigned, so every reader sees the same
    /// descriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Reading this property triggers the static constructor on first use, so callers get a fully
    /// built descriptor.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    /// <summary>
    /// Builds the descriptor in two steps: decode the embedded bytes, then hand them to
    /// FromGeneratedCode with the dependency descriptors and the CLR type map.
    /// </summary>
    static BluetoothCharacteristicServiceReflection() {
      // The Base64 text is split into chunks and joined before decoding. The resulting bytes are a
      // serialized file descriptor and must not be edited by hand, or descriptor construction
      // fails or no longer matches the classes below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiRCbHVldG9vdGhDaGFyYWN0ZXJpc3RpY1NlcnZpY2UucHJvdG8aHUJsdWV0",
            "b290aFJlcXVlc3RPcHRpb25zLnByb3RvImsKG0Rpc2Nvbm5lY3RGcm9tU2Vu",
            "c29yUmVxdWVzdBIYChBibHVldG9vdGhBZGRyZXNzGAEgASgEEjIKEGJsdWV0",
            "b290aE9wdGlvbnMYAiABKAsyGC5CbHVldG9vdGhSZXF1ZXN0T3B0aW9ucyIe",
            "ChxEaXNjb25uZWN0RnJvbVNlbnNvclJlc3BvbnNlIpkBChNHZXRBbGxWYWx1",
            "ZXNSZXF1ZXN0EhgKEGJsdWV0b290aEFkZHJlc3MYASABKAQSCwoDcGluGAIg",
            "ASgJEhQKDHNlcnZpY2VVdWlkcxgDIAMoCRIRCglrZWVwQWxpdmUYBCABKAgS",
            "MgoQYmx1ZXRvb3RoT3B0aW9ucxgFIAEoCzIYLkJsdWV0b290aFJlcXVlc3RP",
            "cHRpb25zIp8BChNHZXRSYXdWYWx1ZXNSZXF1ZXN0EhgKEGJsdWV0b290aEFk",
            "ZHJlc3MYASABKAQSCwoDcGluGAIgASgJEhoKEmNoYXJhY3RlcmlzdGljVXVp",
            "ZBgDIAMoCRIRCglrZWVwQWxpdmUYBCABKAgSMgoQYmx1ZXRvb3RoT3B0aW9u",
            "cxgFIAEoCzIYLkJsdWV0b290aFJlcXVlc3RPcHRpb25zIqYCChNTZXRSYXdW",
            "YWx1ZXNSZXF1ZXN0EhgKEGJsdWV0b290aEFkZHJlc3MYASABKAQSCwoDcGlu",
            "GAIgASgJEjwKD3ZhbHVlUGFyYW1ldGVycxgDIAMoCzIjLlNldFJhd1ZhbHVl",
            "c1JlcXVlc3QuVmFsdWVQYXJhbWV0ZXISJgoebm9FcnJvcklmTWlzc2luZ0No",
            "YXJhY3RlcmlzdGljGAQgASgIEhEKCWtlZXBBbGl2ZRgFIAEoCBIyChBibHVl",
            "dG9vdGhPcHRpb25zGAYgASgLMhguQmx1ZXRvb3RoUmVxdWVzdE9wdGlvbnMa",
            "OwoOVmFsdWVQYXJhbWV0ZXISGgoSY2hhcmFjdGVyaXN0aWNVdWlkGAEgASgJ",
            "Eg0KBXZhbHVlGAIgASgMIuQBChRHZXRSYXdWYWx1ZXNSZXNwb25zZRI0Cgdz",
            "dWNjZXNzGAEgASgLMiEuR2V0UmF3VmFsdWVzUmVzcG9uc2UuU3VjY2Vzc0Rh",
            "dGFIABIwCgVlcnJvchgCIAEoCzIfLkdldFJhd1ZhbHVlc1Jlc3BvbnNlLkVy",
            "cm9yRGF0YUgAGi4KC1N1Y2Nlc3NEYXRhEh8KBnZhbHVlcxgBIAMoCzIPLlJh",
            "d1ZhbHVlUmVzdWx0GioKCUVycm9yRGF0YRIdCgllcnJvclR5cGUYASABKA4y",
            "Ci5FcnJvclR5cGVCCAoGcmVzdWx0IroBChFTZXRWYWx1ZXNSZXNwb25zZRIx",
            "CgdzdWNjZXNzGAEgASgLMh4uU2V0VmFsdWVzUmVzcG9uc2UuU3VjY2Vzc0Rh",
            "dGFIABItCgVlcnJvchgCIAEoCzIcLlNldFZhbHVlc1Jlc3BvbnNlLkVycm9y",
            "RGF0YUgAGg0KC1N1Y2Nlc3NEYXRhGioKCUVycm9yRGF0YRIdCgllcnJvclR5",
            "cGUYASABKA4yCi5FcnJvclR5cGVCCAoGcmVzdWx0IjoKDVV1aWRWYWx1ZVBh",
            "aXISGgoSY2hhcmFjdGVyaXN0aWNVdWlkGAEgASgJEg0KBXZhbHVlGAIgASgD",
            "IlwKDlJhd1ZhbHVlUmVzdWx0EhoKEmNoYXJhY3RlcmlzdGljVXVpZBgBIAEo",
            "CRINCgV2YWx1ZRgCIAEoDBIfCgphY2Nlc3NUeXBlGAMgASgOMgsuQWNjZXNz",
            "VHlwZSo6CgpBY2Nlc3NUeXBlEggKBE5vbmUQABIICgRSZWFkEAESCQoFV3Jp",
            "dGUQAhINCglSZWFkV3JpdGUQAyrWAgoJRXJyb3JUeXBlEgsKB1Vua25vd24Q",
            "ABIQCgxBY2Nlc3NEZW5pZWQQARIUChBCbHVldG9vdGhGYWlsdXJlEAISFQoR",
            "RGV2aWNlVW5yZWFjaGFibGUQAxIXChNHYXR0T3BlcmF0aW9uRmFpbGVkEAQS",
            "HQoZR2F0dE9wZXJhdGlvbk5vdFN1cHBvcnRlZBAFEh4KGkdhdHRTZXJ2aWNl",
            "RGlzY292ZXJ5RmFpbGVkEAYSFAoQR2F0dFV1aWROb3RGb3VuZBAHEhEKDVBy",
            "b3RvY29sRXJyb3IQCBITCg9WYWx1ZU91dE9mUmFuZ2UQCRIUChBHYXR0VXVp",
            "ZE5vdFZhbGlkEAoSFwoTRGV2aWNlVW5jb25uZWN0YWJsZRALEiIKHkdhdHRJ",
            "bnN1ZmZpY2llbnRBdXRoZW50aWNhdGlvbhAMEhQKEFBhaXJpbmdFeGNlcHRp",
            "b24QDTKpAgoeQmx1ZXRvb3RoQ2hhcmFjdGVyaXN0aWNTZXJ2aWNlElMKFERp",
            "c2Nvbm5lY3RGcm9tU2Vuc29yEhwuRGlzY29ubmVjdEZyb21TZW5zb3JSZXF1",
            "ZXN0Gh0uRGlzY29ubmVjdEZyb21TZW5zb3JSZXNwb25zZRI7CgxHZXRSYXdW",
            "YWx1ZXMSFC5HZXRSYXdWYWx1ZXNSZXF1ZXN0GhUuR2V0UmF3VmFsdWVzUmVz",
            "cG9uc2USOwoMR2V0QWxsVmFsdWVzEhQuR2V0QWxsVmFsdWVzUmVxdWVzdBoV",
            "LkdldFJhd1ZhbHVlc1Jlc3BvbnNlEjgKDFNldFJhd1ZhbHVlcxIULlNldFJh",
            "d1ZhbHVlc1JlcXVlc3QaEi5TZXRWYWx1ZXNSZXNwb25zZUI2qgIzYmYxcy5E",
            "ZXZpY2VDb21tdW5pY2F0aW9uU2VydmljZS5CbHVldG9vdGguSW50ZXJmYWNl",
            "YgZwcm90bzM="));
      // BluetoothRequestOptionsReflection.Descriptor is passed as a dependency because messages
      // here use BluetoothRequestOptions fields. The two enums are registered first, then the
      // messages in schema order. Message Descriptor getters index MessageTypes by position, so
      // this list must keep the same order. Property-name arrays map schema fields to C#
      // properties, and "Result" names the oneof on the two response messages. Nested entries
      // register ValueParameter, SuccessData and ErrorData under their parent types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { BluetoothRequestOptionsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.AccessType), typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.ErrorType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.DisconnectFromSensorRequest), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.DisconnectFromSensorRequest.Parser, new[]{ "BluetoothAddress", "BluetoothOptions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.DisconnectFromSensorResponse), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.DisconnectFromSensorResponse.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetAllValuesRequest), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetAllValuesRequest.Parser, new[]{ "BluetoothAddress", "Pin", "ServiceUuids", "KeepAlive", "BluetoothOptions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesRequest), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesRequest.Parser, new[]{ "BluetoothAddress", "Pin", "CharacteristicUuid", "KeepAlive", "BluetoothOptions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetRawValuesRequest), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetRawValuesRequest.Parser, new[]{ "BluetoothAddress", "Pin", "ValueParameters", "NoErrorIfMissingCharacteristic", "KeepAlive", "BluetoothOptions" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetRawValuesRequest.Types.ValueParameter), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetRawValuesRequest.Types.ValueParameter.Parser, new[]{ "CharacteristicUuid", "Value" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesResponse), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Result" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesResponse.Types.SuccessData), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesResponse.Types.SuccessData.Parser, new[]{ "Values" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesResponse.Types.ErrorData), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.GetRawValuesResponse.Types.ErrorData.Parser, new[]{ "ErrorType" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetValuesResponse), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetValuesResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Result" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetValuesResponse.Types.SuccessData), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetValuesResponse.Types.SuccessData.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetValuesResponse.Types.ErrorData), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.SetValuesResponse.Types.ErrorData.Parser, new[]{ "ErrorType" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.UuidValuePair), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.UuidValuePair.Parser, new[]{ "CharacteristicUuid", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.RawValueResult), global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.RawValueResult.Parser, new[]{ "CharacteristicUuid", "Value", "AccessType" }, null, null, null, null)
          }));
    }
    #endregion

  }
  #region Messages
  /// <summary>
  /// The debugger shows the JSON diagnostic string from ToString instead of the raw object layout.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class DisconnectFromSensorRequest : pb::IMessage<DisconnectFromSensorRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser whose factory creates an empty message; parsing then merges input into
    /// that fresh instance.
    /// </summary>
    private static readonly pb::MessageParser<DisconnectFromSensorRequest> _parser = new pb::MessageParser<DisconnectFromSensorRequest>(() => new DisconnectFromSensorRequest());
    /// <summary>
    /// Holds fields with tags this class does not recognize. It stays null until such a field is
    /// read or merged.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DisconnectFromSensorRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 because DisconnectFromSensorRequest is the first message registered in the
      // reflection type list above.
      get { return global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.BluetoothCharacteristicServiceReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DisconnectFromSensorRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DisconnectFromSensorRequest(DisconnectFromSensorRequest other) : this() {
      // The address is a value type, so plain assignment gives the copy its own value.
      bluetoothAddress_ = other.bluetoothAddress_;
      // The options sub-message is cloned rather than shared, so later changes to the copy's
      // options do not affect the source; null stays null.
      bluetoothOptions_ = other.bluetoothOptions_ != null ? other.bluetoothOptions_.Clone() : null;
      // Unknown fields are cloned as well, so the copy writes out the same extra data as the
      // original.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DisconnectFromSensorRequest Clone() {
      // Delegates to the copy constructor, which makes a deep copy of the sub-message and unknown
      // fields.
      return new DisconnectFromSensorRequest(this);
    }

    /// <summary>Field number for the "bluetoothAddress" field.</summary>
    public const int BluetoothAddressFieldNumber = 1;
    /// <summary>
    /// Zero is the proto3 default; a zero address is never written to the wire and is skipped on
    /// merge.
    /// </summary>
    private ulong bluetoothAddress_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong BluetoothAddress {
      get { return bluetoothAddress_; }
      set {
        bluetoothAddress_ = value;
      }
    }

    /// <summary>Field number for the "bluetoothOptions" field.</summary>
    public const int BluetoothOptionsFieldNumber = 2;
    /// <summary>
    /// Null means the field is absent. Null is distinct from an empty options message for both
    /// serialization and equality.
    /// </summary>
    private global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.BluetoothRequestOptions bluetoothOptions_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.BluetoothRequestOptions BluetoothOptions {
      get { return bluetoothOptions_; }
      set {
        bluetoothOptions_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-matching type or null becomes null through the cast, and the typed overload then
      // returns false.
      return Equals(other as DisconnectFromSensorRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DisconnectFromSensorRequest other) {
      // Null is never equal to an instance.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared in declaration order, and the first difference ends the check early.
      if (BluetoothAddress != other.BluetoothAddress) return false;
      // object.Equals treats two null option sets as equal and otherwise uses the sub-message's
      // own value equality.
      if (!object.Equals(BluetoothOptions, other.BluetoothOptions)) return false;
      // Unknown fields count toward equality, so two messages with equal known fields but
      // different extra data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only non-default fields. A message with every field at its default
      // hashes to 1, which stays consistent with Equals.
      int hash = 1;
      // The zero check mirrors serialization: a default address adds nothing, just as it writes
      // nothing.
      if (BluetoothAddress != 0UL) hash ^= BluetoothAddress.GetHashCode();
      if (bluetoothOptions_ != null) hash ^= BluetoothOptions.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces a JSON-like text meant for logs and debugging, not for parsing back.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Routes through the buffer-based path, which calls InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order, and default values are left out
      // entirely.
      if (BluetoothAddress != 0UL) {
        // The tag is (field 1 << 3) | wire type 0 (varint), which equals 8.
        output.WriteRawTag(8);
        output.WriteUInt64(BluetoothAddress);
      }
      if (bluetoothOptions_ != null) {
        // The tag is (field 2 << 3) | wire type 2 (length-delimited), which equals 18.
        // WriteMessage writes a length prefix and then the sub-message bytes.
        output.WriteRawTag(18);
        output.WriteMessage(BluetoothOptions);
      }
      // Unknown fields are written last, after the known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must agree byte for byte with InternalWriteTo, because writers use this size for length
      // prefixes.
      int size = 0;
      if (BluetoothAddress != 0UL) {
        // One byte covers the tag, since field numbers below 16 encode in a single varint byte.
        // For example, address 300 needs a 2-byte varint, so this field adds 1 + 2 = 3 bytes.
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(BluetoothAddress);
      }
      if (bluetoothOptions_ != null) {
        // ComputeMessageSize includes the length prefix as well as the sub-message's own size.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(BluetoothOptions);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DisconnectFromSensorRequest other) {
      // Merging from null leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Proto3 merge rule: a non-default scalar in the source overwrites this one, and a zero
      // source value leaves the current address as it is.
      if (other.BluetoothAddress != 0UL) {
        BluetoothAddress = other.BluetoothAddress;
      }
      // The sub-message is merged field by field rather than replaced. An empty instance is
      // created first when this side has none, so the source's set fields are layered onto any
      // existing options.
      if (other.bluetoothOptions_ != null) {
        if (bluetoothOptions_ == null) {
          BluetoothOptions = new global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.BluetoothRequestOptions();
        }
        BluetoothOptions.MergeFrom(other.BluetoothOptions);
      }
      // Extra fields from both sides are combined, so neither side's extra data is lost.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Delegates to the ParseContext-based InternalMergeFrom. Parsing merges into existing values
      // rather than resetting them.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group. When this message is parsed as a group body, that
        // tag returns control to the enclosing reader.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not matched below, including a known field number with an unexpected wire
            // type, is stored in _unknownFields instead of failing.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // A varint address. If the field appears more than once, the last value read wins.
          case 8: {
            BluetoothAddress = input.ReadUInt64();
            break;
          }
          // Length-delimited options sub-message.
          case 18: {
            // The options object is created only when absent. Repeated occurrences of field 2 are
            // merged into one options object, following protobuf's rule for embedded messages.
            if (bluetoothOptions_ == null) {
              BluetoothOptions = new global::jalnodor.DeviceCommunicationService.Bluetooth.Interface.BluetoothRequestOptions();
            }
            input.ReadMessage(BluetoothOptions);
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion Designer generated code
