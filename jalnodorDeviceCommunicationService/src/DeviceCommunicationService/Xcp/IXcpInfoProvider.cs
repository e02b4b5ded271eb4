/*
 * Supplies XCP settings: A2L option sets, looked up by token or listed together, and a seed-key
 * native library.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace jalnodor.DeviceCommunicationService.Xcp
{
    public interface IXcpInfoProvider
    {
        bool TryGetA2lOptions(string token, [MaybeNullWhen(false)] out XcpUtilities.A2LOptions a2lOptions);
        List<XcpUtilities.A2LOptions> A2LOptions { get; }
        bravelia.Helpers.NativeSKDLL GetSeedKeyDll();
    }
}
