/*
 * Reads and writes ECU calibration values over XCP on CAN, using the A2L project and the data file
 * in A2LOptions as a shared memory image. A read uploads every data segment into that data file
 * and then builds one value for each characteristic from it. A write copies each value into the
 * same data file, downloads it, reads it back into a separate image to compare the bytes, and can
 * finish with a program reset on a second connection. Both paths hold the sync object for the
 * command CAN ID and change CAN-ID block values in place, in opposite directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using jalnodor.Core.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Can;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.ASAP2.XCP;
using bravelia.Comm;
using bravelia.Comm.CAN;
using bravelia.Comm.XCP;
using bravelia.Helpers;
using Serilog;

namespace jalnodor.DeviceCommunicationService.Xcp
{
  public static class EcuCharacteristic
  {
    /// <summary>
    /// Rewrites each element of a CAN-ID block inside the array itself, so the caller's ICharValue
    /// is changed. Only entries whose low 29 bits exceed 2047, the largest 11-bit standard
    /// identifier, are changed. On write they go through XcpUtilities.BuildCANId; on read, bit 31
    /// is cleared. Example: 0x7FF stays as it is, while a read value of 0x80000800 masks to 2048
    /// and becomes 0x800.
    /// </summary>
    private static void AdjustCANIdValue(ICharValue charValue, bool forWrite)
    {
      double[] value = (double[]) charValue.Value;
      for (int index = 0; index < value.Length; ++index)
      {
        if (((uint) value[index] & 536870911U) > 2047U)
          value[index] = forWrite ? (double) XcpUtilities.BuildCANId((uint) value[index]) : (double) ((uint) value[index] & 2147483647U);
      }
    }

    /// <summary>
    /// Stores the new command and response CAN IDs for this location, under a lock on the shared ID
    /// map. Each CAN-ID block is indexed by the location's integer value. The first replacement is
    /// kept in xcpId so that the second keeps the new command ID, not the old one. If a
    /// characteristic is absent, that half of the pair stays unchanged.
    /// </summary>
    private static void UpdateXcpIDs(XcpUtilities.Location location, IEnumerable<ICharValue> values)
    {
      lock (XcpUtilities.A2LOptions.XcpIDs)
      {
        Tuple<uint, uint> xcpId = XcpUtilities.A2LOptions.XcpIDs[location];
        if (values.FirstOrDefault(x => x.Characteristic.Name == DbcCanIdMap.XcpCmdIdName)?.Value is double[] rxId)
          xcpId = XcpUtilities.A2LOptions.XcpIDs[location] = new Tuple<uint, uint>((uint) rxId[(int) location], xcpId.Item2);
        if (values.FirstOrDefault(x => x.Characteristic.Name == DbcCanIdMap.XcpRspIdName)?.Value is double[] txId)
          XcpUtilities.A2LOptions.XcpIDs[location] = new Tuple<uint, uint>(xcpId.Item1, (uint) txId[(int) location]);
      }
    }

    public static Result<IList<ICharValue>, XcpUtilities.XcpError> ReadCharacteristics(
      XcpUtilities.A2LOptions a2LOptions,
      ICANProvider canProvider,
      DbcListener dbcListener)
    {
      A2LXCP_ON_CAN media = XcpUtilities.GetMedia(a2LOptions);
      // Calls that get the same sync object for this command ID cannot interleave on the bus or in
      // the shared data file.
      lock (XcpUtilities.GetSyncObject(media.CANIDCmd))
      {
        return XcpUtilities.GetXcpMaster(a2LOptions, canProvider, media, default (ResourceType), null).Either<Result<IList<ICharValue>, XcpUtilities.XcpError>>(master =>
        {
          bool readFailed = false;
          List<ICharValue> charValueList = new List<ICharValue>();
          List<ICharValue> canIdValues = new List<ICharValue>();
          using (XCPMaster xcpMaster = master)
          {
            // Uploads each data segment into the shared data file. The first failed upload stops
            // the loop, so earlier segments stay updated, and Disconnect still runs before the
            // error is returned.
            foreach (MemorySegment memorySegment in a2LOptions.DataFile.SegmentList.Where(x => x.IsDataSegment))
            {
              byte[] bytes;
              if (!xcpMaster.readSync(memorySegment.Size, 0, (uint) memorySegment.Address, out bytes))
              {
                readFailed = true;
                break;
              }
              memorySegment.setDataBytes(bytes, 0U);
            }
            xcpMaster.Disconnect(-1);
          }
          if (readFailed)
            return Result<IList<ICharValue>, XcpUtilities.XcpError>.Error(XcpUtilities.XcpError.FailedToReadCharacteristics);
          foreach (A2LRECORD_LAYOUT_REF a2lrecordLayoutRef in a2LOptions.Project.CharDict.Values)
          {
            ICharValue charValue = CharacteristicValue.createValue(a2LOptions.DataFile, a2lrecordLayoutRef);
            switch (charValue.CharType)
            {
              case CHAR_TYPE.ASCII:
                // TrimEnd() with no arguments removes only whitespace, so trailing null characters
                // stay in the string.
                charValue.Value = ((string) charValue.Value).TrimEnd();
                break;
              case CHAR_TYPE.VALBLK:
                // CAN-ID blocks are collected for the DBC sync and the read-side adjustment, and
                // they are still added to the result list.
                if (charValue.Characteristic.Name.StartsWith(DbcCanIdMap.CANIdPrefix))
                {
                  canIdValues.Add(charValue);
                  break;
                }
                break;
            }
            charValueList.Add(charValue);
          }
          // The DBC listener receives the CAN-ID blocks before AdjustCANIdValue clears bit 31, so
          // it sees them exactly as uploaded.
          dbcListener.SyncDbcFromCharacteristics(a2LOptions.Location, canIdValues);
          foreach (ICharValue charValue in canIdValues)
            AdjustCANIdValue(charValue, false);
          return Result<IList<ICharValue>, XcpUtilities.XcpError>.Success(charValueList);
        }, Result<IList<ICharValue>, XcpUtilities.XcpError>.Error);
      }
    }

    /// <summary>
    /// Builds placeholder values from the A2L alone, with no bus access. VAL gets its lower limit,
    /// ASCII an empty string, and VALBLK an array of its current length filled with the lower
    /// limit: four elements with limit 0 give [0,0,0,0]. Other types keep what createValue read
    /// from the data file.
    /// </summary>
    internal static IList<ICharValue> GetInitialCharacteristics(XcpUtilities.A2LOptions a2LOptions)
    {
      List<ICharValue> initialCharacteristics = new List<ICharValue>();
      foreach (A2LRECORD_LAYOUT_REF a2lrecordLayoutRef in a2LOptions.Project.CharDict.Values)
      {
        ICharValue charValue = CharacteristicValue.createValue(a2LOptions.DataFile, a2lrecordLayoutRef);
        double lowerLimitEx = charValue.Characteristic.LowerLimitEx;
        switch (charValue.CharType)
        {
          case CHAR_TYPE.VAL:
            charValue.Value = lowerLimitEx;
            break;
          case CHAR_TYPE.ASCII:
            charValue.Value = string.Empty;
            break;
          case CHAR_TYPE.VALBLK:
            charValue.Value = Enumerable.Repeat(lowerLimitEx, ((double[]) charValue.Value).Length).ToArray();
            break;
        }
        initialCharacteristics.Add(charValue);
      }
      return initialCharacteristics;
    }

    public static Result<Unit, XcpUtilities.XcpError> WriteCharacteristics(
      XcpUtilities.A2LOptions a2LOptions,
      NativeSKDLL seedKeyDll,
      ICANProvider canProvider,
      IEnumerable<ICharValue> values,
      bool callProgramReset)
    {
      A2LXCP_ON_CAN media = XcpUtilities.GetMedia(a2LOptions);
      lock (XcpUtilities.GetSyncObject(media.CANIDCmd))
      {
        return XcpUtilities.GetXcpMaster(a2LOptions, canProvider, media, ResourceType.Calibration_Paging_DAQ, seedKeyDll).Either<Result<Unit, XcpUtilities.XcpError>>(master =>
        {
          master.GetCommModeInfo(out RespGetCommModeInfo _);
          bool writeFailed = false;
          // Read-only characteristics are dropped and count neither as written nor as failed.
          List<ICharValue> writableValues = values.Where(x => !x.Characteristic.ReadOnly).ToList();
          List<ICharValue> writtenValues = new List<ICharValue>();
          // The readback image repeats the address, size and program type of each non-flash
          // segment in new segment objects, so a readback does not overwrite the data file being
          // written from.
          MemorySegmentList memSegList = new MemorySegmentList();
          foreach (MemorySegment memorySegment in a2LOptions.DataFile.SegmentList.Where(x => x.PrgType != MEMORYPRG_TYPE.FLASH).Select(x => new MemorySegment(x.Address, (uint) x.Size, x.PrgType)))
            memSegList.Add(memorySegment);
          DataFileHex dataFileHex = new DataFileHex(null, memSegList);
          using (XCPMaster xcpMaster = master)
          {
            foreach (ICharValue charValue in writableValues)
            {
              A2LRECORD_LAYOUT_REF characteristic = charValue.Characteristic;
              // The adjustment changes the caller's value in place before it is copied into the
              // data file. UpdateXcpIDs later stores this adjusted form.
              if (charValue.CharType == CHAR_TYPE.VALBLK && characteristic.Name.StartsWith(DbcCanIdMap.CANIdPrefix))
                AdjustCANIdValue(charValue, true);
              CharacteristicValue.setValue(a2LOptions.DataFile, charValue);
              // A value counts as written only if both the download and the readback from the
              // active page succeed. Either failure marks the call as failed, but the loop goes on
              // with the remaining values.
              if (xcpMaster.writeCharacteristic(a2LOptions.DataFile, characteristic, true) && xcpMaster.readCharacteristic(xcpMaster.ActivePage, dataFileHex, characteristic, true))
              {
                uint address = characteristic.Address;
                uint length = (uint) characteristic.getSize();
                MemorySegment writtenSegment = a2LOptions.DataFile.findMemSeg(address);
                if (writtenSegment != null)
                {
                  MemorySegment readbackSegment = dataFileHex.findMemSeg(address);
                  if (readbackSegment != null)
                  {
                    byte[] writtenBytes = writtenSegment.getDataBytes(address, length);
                    byte[] readbackBytes = readbackSegment.getDataBytes(address, length);
                    // A byte mismatch is only logged, and the value still counts as written. The
                    // comparison is skipped when either image has no segment at the address.
                    if (!writtenBytes.SequenceEqual(readbackBytes))
                    {
                      ICharValue readbackValue = CharacteristicValue.createValue(dataFileHex, charValue.Characteristic);
                      Log.Error($"Written and Readback characateristic {characteristic.Name} value differs:\n" + $"- Wriiten: {charValue} (raw: {BitConverter.ToString(writtenBytes)})\n" + $"- ReadBack: {readbackValue}  (raw: {BitConverter.ToString(readbackBytes)})");
                    }
                  }
                }
                writtenValues.Add(charValue);
              }
              else
                writeFailed = true;
            }
            xcpMaster.Disconnect(-1);
          }
          // With at least one success the error is PartiallyFailedToWriteCharacteristics,
          // otherwise FailedToWriteCharacteristics. In both cases the XCP IDs are not updated and
          // no reset is attempted.
          if (writeFailed)
            return Result<Unit, XcpUtilities.XcpError>.Error(writtenValues.Count > 0 ? XcpUtilities.XcpError.PartiallyFailedToWriteCharacteristics : XcpUtilities.XcpError.FailedToWriteCharacteristics);
          UpdateXcpIDs(a2LOptions.Location, writtenValues);
          if (!callProgramReset)
            return new Unit();
          // After a 200 ms pause the reset uses a second connection with flash-programming
          // resources. If that connection fails, its error becomes the call's result even though
          // the write succeeded.
          Thread.Sleep(200);
          return XcpUtilities.GetXcpMaster(a2LOptions, canProvider, media, ResourceType.Flash_ProgramMode_Function, seedKeyDll).Either<Result<Unit, XcpUtilities.XcpError>>(resetMaster =>
          {
            using (XCPMaster xcpMaster = resetMaster)
              xcpMaster.ProgramReset();
            return new Unit();
          }, Result<Unit, XcpUtilities.XcpError>.Error);
        }, Result<Unit, XcpUtilities.XcpError>.Error);
      }
    }
  }
}
