/*
 * Reads an ECU's characteristics over XCP, writes them back, and keeps the last values per
 * location along with the firmware they belong to. GetCharacteristics needs the firmware the
 * facade reports, serves kept values when asked and still current, and otherwise finds the
 * version's data pack and reads through WithA2L. WithA2L uploads the location's A2L file, passes
 * the token to the gRPC call and always deletes the file afterwards. WriteCharacteristics takes
 * the same path and then patches the kept values by name.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Microsoft.Extensions.Options;
using static jalnodor.Core.FirmwareDataPack.Ecu.IEcuFirmwareDataPackRepository;
using XcpErrorType = jalnodor.DeviceCommunicationService.Xcp.Interface.ErrorType;

namespace jalnodor.Core.Ecu.EcuConfig;

/// <summary>
/// Reads and writes an ECU's characteristics over the DCS with the A2L file of the data pack of the
/// firmware the ECU reported, and keeps what it last read or wrote per ECU.
/// </summary>
public class EcuCharacteristicProvider : IEcuCharacteristicProvider
{
    private readonly EcuClientFacade EcuClientFacade;
    private readonly EcuCharacteristicService.EcuCharacteristicServiceClient Client;
    private readonly EcuFileUploadService.EcuFileUploadServiceClient FileClient;
    private readonly IEcuFirmwareDataPackRepository DataPackRepository;
    private readonly EcuFileOptions Files;
    /// <summary>
    /// The version stored with the values must equal the ECU's current firmware before the values
    /// are served or patched.
    /// </summary>
    private readonly ConcurrentDictionary<Location, (FirmwareVersion Version, ImmutableList<Characteristic> Values)> Cache = new();

    public EcuCharacteristicProvider(EcuClientFacade ecuClientFacade,
        EcuCharacteristicService.EcuCharacteristicServiceClient client,
        EcuFileUploadService.EcuFileUploadServiceClient fileClient,
        IEcuFirmwareDataPackRepository dataPackRepository,
        IOptions<EcuFileOptions> files)
    {
        EcuClientFacade = ecuClientFacade;
        Client = client;
        FileClient = fileClient;
        DataPackRepository = dataPackRepository;
        Files = files.Value;
    }

    public FirmwareVersion? GetCurrentVersion(Location location) => EcuClientFacade.GetFirmwareVersion(location);

    public DiscoverResponse Discover(uint broadcastId, uint timeout) => EcuClientFacade.Discover(broadcastId, timeout);

    public async Task<Result<IEnumerable<Characteristic>, ErrorType>> GetCharacteristics(Location location, ConfigValueSource source)
    {
        // A location with no reported firmware counts as offline before the cache is looked at, so
        // even cached values are withheld.
        if (GetCurrentVersion(location) is not { } version)
            return Result<IEnumerable<Characteristic>, ErrorType>.Error(ErrorType.ECUOffline);
        // After a flash to another version, the values cached under the old one are passed over
        // and read again from the ECU.
        if (source == ConfigValueSource.CachedValue && TryGetCached(location) is { } cached && cached.Version == version)
            return cached.Values;
        // A missing pack gives UnknownError, not ECUOffline.
        if (DataPackRepository.TryGetEcuDataPackByVersion(version.CurVersionWithoutBuildnumber) is not { } pack)
            return Result<IEnumerable<Characteristic>, ErrorType>.Error(ErrorType.UnknownError);

        var response = await WithA2L(pack, location, false, token =>
            Client.ReadCharacteristicsAsync(new ReadCharacteristicsRequest { FileToken = token }).ResponseAsync);
        // A null response means the A2L upload was refused; that, and any non-success result, go
        // through FromXcpError, where a null error type becomes UnknownError.
        if (response?.ResultCase != ReadCharacteristicsResponse.ResultOneofCase.Success)
            return Result<IEnumerable<Characteristic>, ErrorType>.Error(FromXcpError(response?.Error?.ErrorType));

        var values = response.Success.Characteristics.ToImmutableList();
        Cache[location] = (version, values);
        return values;
    }

    internal (FirmwareVersion Version, ImmutableList<Characteristic> Values)? TryGetCached(Location location) =>
        Cache.TryGetValue(location, out var cached) ? cached : null;

    /// <summary>
    /// On success the written values replace those kept of a read for the same firmware.
    /// </summary>
    internal async Task<Result<Unit, ErrorType>> WriteCharacteristics(Location location, FirmwareVersion version, EcuDataPack pack,
        IReadOnlyList<Characteristic> values)
    {
        // True makes WithA2L upload the seed&key libraries before the A2L file, which reading
        // skips.
        var response = await WithA2L(pack, location, true, token =>
        {
            var request = new WriteCharacteristicsRequest { FileToken = token };
            request.Characteristics.AddRange(values);
            return Client.WriteCharacteristicsAsync(request).ResponseAsync;
        });
        if (response?.ResultCase != WriteCharacteristicsResponse.ResultOneofCase.Success)
            return Result<Unit, ErrorType>.Error(FromXcpError(response?.Error?.ErrorType));

        // Without an entry kept under the same firmware, nothing is cached, and the next cached
        // read goes to the ECU.
        if (TryGetCached(location) is { } cached && cached.Version == version)
        {
            // Written names must be unique, as ToDictionary throws on a repeat. Kept order stays
            // and new names are not added: kept [a=1, b=2] with written [b=5, c=7] becomes [a=1,
            // b=5].
            var written = values.ToDictionary(x => x.Name);
            Cache[location] = (version, cached.Values.Select(x => written.GetValueOrDefault(x.Name, x)).ToImmutableList());
        }
        return new Unit();
    }

    /// <summary>
    /// Null when the DCS refused the A2L file.
    /// </summary>
    private async Task<T?> WithA2L<T>(EcuDataPack pack, Location location, bool seedAndKey, Func<string, Task<T>> call) where T : class
    {
        // A refused upload means the call is never made.
        if (await XcpFiles.UploadA2L(FileClient, Files, pack, location, seedAndKey) is not { } token)
            return null;
        try
        {
            return await call(token);
        }
        finally
        {
            // Runs even when the call throws; Delete itself swallows RpcException.
            await XcpFiles.Delete(FileClient, token);
        }
    }

    /// <summary>
    /// No adapter, or no answer from the ECU, is an offline ECU.
    /// </summary>
    private static ErrorType FromXcpError(XcpErrorType? error) => error switch
    {
        XcpErrorType.CanError or XcpErrorType.CanInitialize or XcpErrorType.EcuIsNotConnected or XcpErrorType.FailedToConnectXcpSession
            => ErrorType.ECUOffline,
        _ => ErrorType.UnknownError
    };
}
