/*
 * Serves the gRPC calls for ECU characteristics. Each call looks up A2L options by the request's
 * file token, checks for a CAN provider, hands the work to EcuCharacteristic or EcuDiscover, and
 * maps the outcome into the protobuf response. Failures go into the response's error branch, not a
 * gRPC status, and each call finishes its work before it returns an already-completed task. Write
 * requests are first converted and range-checked against the A2L, so a request can partly succeed:
 * accepted values are still written and the reply reports a count mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Can;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Grpc.Core;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace jalnodor.DeviceCommunicationService.Xcp
{
  public class EcuCharacteristicService : Interface.EcuCharacteristicService.EcuCharacteristicServiceBase
  {
    /// <summary>
    /// May be null or have no Provider. Either case gives a CanError reply for reads and writes,
    /// while Discover passes the null provider on.
    /// </summary>
    private readonly CanListener CanListener;
    private readonly DbcListener DbcListener;
    private readonly IXcpInfoProvider XcpInfoProvider;

    public EcuCharacteristicService(
      CanListener canListener,
      DbcListener dbcListener,
      IXcpInfoProvider xcpInfoProvider)
    {
      this.CanListener = canListener;
      this.DbcListener = dbcListener;
      this.XcpInfoProvider = xcpInfoProvider;
    }

    public override Task<ReadCharacteristicsResponse> ReadCharacteristics(
      ReadCharacteristicsRequest request,
      ServerCallContext context)
    {
      ReadCharacteristicsResponse response = new ReadCharacteristicsResponse();
      XcpUtilities.A2LOptions a2LOptions;
      if (!this.XcpInfoProvider.TryGetA2lOptions(request.FileToken, out a2LOptions))
      {
        response.Error = new ReadCharacteristicsResponse.Types.ErrorData()
        {
          ErrorType = ErrorType.NotFound
        };
        return Task.FromResult(response);
      }
      // The Default request type answers from the A2L alone through GetInitialCharacteristics, so
      // it needs no CAN provider and never touches the ECU.
      if (request.RequestType == ReadCharacteristicsRequest.Types.RequestType.Default)
      {
        response.Success = new ReadCharacteristicsResponse.Types.SuccessData();
        response.Success.Characteristics.AddRange(EcuCharacteristicService.BuildCharacteristics(EcuCharacteristic.GetInitialCharacteristics(a2LOptions)));
        return Task.FromResult(response);
      }
      ICANProvider provider = this.CanListener?.Provider;
      if (provider == null)
      {
        response.Error = new ReadCharacteristicsResponse.Types.ErrorData()
        {
          ErrorType = ErrorType.CanError
        };
        return Task.FromResult(response);
      }
      // The Either result is ignored, because both branches fill the captured response, which is
      // returned once the blocking read finishes.
      EcuCharacteristic.ReadCharacteristics(a2LOptions, provider, this.DbcListener).Either(chars =>
      {
        response.Success = new ReadCharacteristicsResponse.Types.SuccessData();
        response.Success.Characteristics.AddRange(EcuCharacteristicService.BuildCharacteristics(chars));
        return new Unit();
      }, error =>
      {
        response.Error = new ReadCharacteristicsResponse.Types.ErrorData()
        {
          ErrorType = XcpUtilities.FromXcpError(error)
        };
        return new Unit();
      });
      return Task.FromResult(response);
    }

    public override Task<WriteCharacteristicsResponse> WriteCharacteristics(
      WriteCharacteristicsRequest request,
      ServerCallContext context)
    {
      WriteCharacteristicsResponse response = new WriteCharacteristicsResponse();
      NativeSKDLL seedKeyDll = this.XcpInfoProvider.GetSeedKeyDll();
      XcpUtilities.A2LOptions a2LOptions;
      // A missing seed-key DLL is reported as NotFound, the same as an unknown file token.
      if (!this.XcpInfoProvider.TryGetA2lOptions(request.FileToken, out a2LOptions) || seedKeyDll == null)
      {
        response.Error = new WriteCharacteristicsResponse.Types.ErrorData()
        {
          ErrorType = ErrorType.NotFound
        };
        return Task.FromResult(response);
      }
      ICANProvider provider = this.CanListener?.Provider;
      if (provider == null)
      {
        response.Error = new WriteCharacteristicsResponse.Types.ErrorData()
        {
          ErrorType = ErrorType.CanError
        };
        return Task.FromResult(response);
      }
      IList<ICharValue> writtenValues;
      // Invalid or unknown entries are dropped here, and the accepted subset is still written even
      // when allWritten is false.
      bool allWritten = WriteCharacteristicValuesToCharValues(request.Characteristics, a2LOptions, out writtenValues);
      // An absent CallProgramReset field counts as true, so only an explicit false skips the
      // reset.
      bool callProgramReset = !request.HasCallProgramReset || request.CallProgramReset;
      EcuCharacteristic.WriteCharacteristics(a2LOptions, seedKeyDll, provider, writtenValues, callProgramReset).Either(_ =>
      {
        // When the ECU write succeeds but request entries were dropped, the reply is a
        // CharactersticsWriteCountMismatch error. An XCP error takes precedence and hides the
        // mismatch.
        if (allWritten)
          response.Success = new WriteCharacteristicsResponse.Types.SuccessData();
        else
          response.Error = new WriteCharacteristicsResponse.Types.ErrorData()
          {
            ErrorType = ErrorType.CharactersticsWriteCountMismatch
          };
        return new Unit();
      }, error =>
      {
        response.Error = new WriteCharacteristicsResponse.Types.ErrorData()
        {
          ErrorType = XcpUtilities.FromXcpError(error)
        };
        return new Unit();
      });
      return Task.FromResult(response);
    }

    /// <summary>
    /// Converts values to protobuf messages with their A2L metadata. Types other than VAL, ASCII
    /// and VALBLK are skipped without notice, so the output can be shorter than the input.
    /// </summary>
    private static IEnumerable<Characteristic> BuildCharacteristics(IEnumerable<ICharValue> chars)
    {
      List<Characteristic> characteristics = new List<Characteristic>();
      foreach (ICharValue charValue in chars)
      {
        Characteristic characteristic;
        switch (charValue.CharType)
        {
          case CHAR_TYPE.VAL:
            characteristic = new Characteristic()
            {
              Number = (double) charValue.Value
            };
            break;
          case CHAR_TYPE.ASCII:
            characteristic = new Characteristic()
            {
              Ascii = (string) charValue.Value
            };
            break;
          case CHAR_TYPE.VALBLK:
            characteristic = new Characteristic()
            {
              ValBlk = new Characteristic.Types.ValBlkType()
            };
            characteristic.ValBlk.Value.AddRange((double[]) charValue.Value);
            break;
          default:
            continue;
        }
        characteristic.Name = charValue.Characteristic.Name;
        characteristic.Description = charValue.Characteristic.Description;
        characteristic.Unit = charValue.Unit;
        characteristic.Min = charValue.Characteristic.LowerLimitEx;
        characteristic.Max = charValue.Characteristic.UpperLimitEx;
        characteristic.Readonly = charValue.Characteristic.ReadOnly;
        characteristics.Add(characteristic);
      }
      return characteristics;
    }

    /// <summary>
    /// Checks each requested entry against the A2L and turns each accepted one into a value built
    /// from the data file with the requested value set. Returns true only when every entry was
    /// accepted. Example: three entries with one out of range give two values and false.
    /// </summary>
    private static bool WriteCharacteristicValuesToCharValues(
      IEnumerable<Characteristic> characteristics,
      XcpUtilities.A2LOptions a2lOptions,
      out IList<ICharValue> writtenValues)
    {
      writtenValues = new List<ICharValue>();
      // ToDictionary throws on duplicate A2L names, and Cast throws if any entry is not an
      // A2LCHARACTERISTIC.
      Dictionary<string, A2LCHARACTERISTIC> characteristicsByName = a2lOptions.Project.CharDict.Values.Cast<A2LCHARACTERISTIC>().ToDictionary(x => x.Name);
      foreach (Characteristic requested in characteristics)
      {
        A2LCHARACTERISTIC a2lCharacteristic;
        if (characteristicsByName.TryGetValue(requested.Name, out a2lCharacteristic))
        {
          // Because the name is removed, a repeated entry for the same characteristic is not found
          // the second time and is dropped, so the counts differ.
          characteristicsByName.Remove(requested.Name);
          switch (requested.ValueCase)
          {
            case Characteristic.ValueOneofCase.Number:
              // A number must target a VAL characteristic and lie within the inclusive extended
              // limits, or the entry is skipped.
              if (a2lCharacteristic.CharType != CHAR_TYPE.VAL || requested.Number < a2lCharacteristic.LowerLimitEx || requested.Number > a2lCharacteristic.UpperLimitEx)
                continue;
              ICharValue numberValue = CharacteristicValue.createValue(a2lOptions.DataFile, a2lCharacteristic);
              numberValue.Value = requested.Number;
              writtenValues.Add(numberValue);
              continue;
            case Characteristic.ValueOneofCase.ValBlk:
              if (a2lCharacteristic.CharType != CHAR_TYPE.VALBLK)
                continue;
              ICharValue blockValue = CharacteristicValue.createValue(a2lOptions.DataFile, a2lCharacteristic);
              double[] blkValues = requested.ValBlk.Value.ToArray();
              // A block must have the same element count as the current one from the data file,
              // and every element must be within limits. For example, a five-element request for a
              // four-element block is dropped.
              if (!(blockValue.Value is double[] currentBlk) || blkValues.Length != currentBlk.Length || blkValues.Any(v => v < a2lCharacteristic.LowerLimitEx || v > a2lCharacteristic.UpperLimitEx))
                continue;
              blockValue.Value = blkValues;
              writtenValues.Add(blockValue);
              continue;
            case Characteristic.ValueOneofCase.Ascii:
              // The string length in characters is compared with getSize(), and a string of
              // exactly that length passes.
              if (a2lCharacteristic.CharType != CHAR_TYPE.ASCII || requested.Ascii.Length > a2lCharacteristic.getSize())
                continue;
              ICharValue asciiValue = CharacteristicValue.createValue(a2lOptions.DataFile, a2lCharacteristic);
              asciiValue.Value = requested.Ascii;
              writtenValues.Add(asciiValue);
              continue;
            // Entries with no value set land here and are dropped.
            default:
              continue;
          }
        }
      }
      // Count() enumerates the request again. Unknown names also lower the count of writtenValues,
      // so they make this false as well.
      return writtenValues.Count == characteristics.Count();
    }

    /// <summary>
    /// The provider is passed on even when null. EcuDiscover fills ecuResults and returns the
    /// overall result, and both are copied into the reply.
    /// </summary>
    public override Task<DiscoverResponse> Discover(
      DiscoverRequest request,
      ServerCallContext context)
    {
      List<DiscoverResponse.Types.ECUResult> ecuResults = new List<DiscoverResponse.Types.ECUResult>();
      DiscoverResponse.Types.DiscoverResult discoverResult = EcuDiscover.Execute(this.CanListener?.Provider, request, ecuResults);
      DiscoverResponse response = new DiscoverResponse()
      {
        Result = discoverResult
      };
      response.EcuResults.AddRange(ecuResults);
      return Task.FromResult(response);
    }
  }
}
