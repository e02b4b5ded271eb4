/*
 * Accepts uploaded A2L and seed-key DLL files over gRPC and serves them to other services through
 * IXcpInfoProvider. Each parsed A2L is stored under a fresh GUID token in an immutable dictionary
 * that is swapped atomically, so readers see a consistent snapshot without locking. The DLL is
 * held in a single field.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Grpc.Core;
using bravelia.Helpers;
using static jalnodor.DeviceCommunicationService.Xcp.XcpUtilities;

namespace jalnodor.DeviceCommunicationService.Xcp;

public class EcuFileUploadService : Interface.EcuFileUploadService.EcuFileUploadServiceBase, IXcpInfoProvider
{
    private ImmutableDictionary<string, A2LOptions> TokenToA2lOptions = ImmutableDictionary<string, A2LOptions>.Empty;
    private NativeSKDLL? SeedKeyDll = null;

    public override Task<UploadFileResult> UploadFile(UploadFileRequest request, ServerCallContext context)
    {
        var success = false;
        var token = Guid.NewGuid().ToString();

        if (request.FileType == UploadFileRequest.Types.FileType.A2L)
        {
            success = GetA2LOptions(request.Contents.ToByteArray()).Either(
            options =>
            {
                // The key is a fresh GUID, so TryAdd only fails on a collision, and its result is
                // ignored.
                _ = ImmutableInterlocked.TryAdd(ref TokenToA2lOptions, token, options);
                return true;
            },
            _ => false);
        }
        else if ((request.FileType == UploadFileRequest.Types.FileType.Dll32 && !Environment.Is64BitProcess)
            || (request.FileType == UploadFileRequest.Types.FileType.Dll64 && Environment.Is64BitProcess))
        {
            success = XcpUtilities.GetSeedKeyDll(request.Contents.ToByteArray()).Either(
                seedKeyDll =>
                {
                    // Replaces any earlier DLL. The token returned for it is not used to look it
                    // up.
                    SeedKeyDll = seedKeyDll;
                    return true;
                },
                _ => false);
        }

        var reply = new UploadFileResult();
        if (success)
        {
            reply.Success = new UploadFileResult.Types.SuccessData { FileToken = token };
        }
        else
        {
            reply.Error = new UploadFileResult.Types.ErrorData { ErrorType = UploadFileResult.Types.ErrorData.Types.ErrorType.InvalidFile };
        }

        return Task.FromResult(reply);
    }

    public override Task<DeleteFileResult> DeleteFile(DeleteFileRequest request, ServerCallContext context)
    {
        // Only A2L tokens are removed. An unknown token still gets an empty result.
        if (TokenToA2lOptions.ContainsKey(request.FileToken))
        {
            _ = ImmutableInterlocked.TryRemove(ref TokenToA2lOptions, request.FileToken, out _);
        }

        return Task.FromResult(new DeleteFileResult());
    }

    public bool TryGetA2lOptions(string token, [MaybeNullWhen(false)] out A2LOptions a2lOptions)
    {
        return TokenToA2lOptions.TryGetValue(token, out a2lOptions);
    }

    /// <summary>
    /// Builds a new list from the current snapshot on each read.
    /// </summary>
    public List<A2LOptions> A2LOptions => TokenToA2lOptions.Values.ToList();

    public NativeSKDLL? GetSeedKeyDll()
    {
        return SeedKeyDll;
    }
}
