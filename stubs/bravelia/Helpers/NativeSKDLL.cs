// Stand-in for the third-party bravelia library: the loader of a vendor seed-and-key library (the ASAM
// XCP_ComputeKeyFromSeed export). Written from the DCS's callers only.
namespace bravelia.Helpers
{
    public sealed class NativeSKDLL : DLLWrapper
    {
        [Flags]
        public enum SKType
        {
            None = 0,
            XCP = 2
        }

        private delegate uint ComputeKeyFunc(byte privilege, byte seedLength, byte[] seed, ref byte keyLength, byte[] key);
        private readonly ComputeKeyFunc? mComputeKey;

        /// <summary>Loads the library at path; Type tells whether it computes XCP keys.</summary>
        public NativeSKDLL(string path) : base(path)
        {
            mComputeKey = createDelegate<ComputeKeyFunc>("XCP_ComputeKeyFromSeed");
            Type = mComputeKey != null ? SKType.XCP : SKType.None;
        }

        public SKType Type { get; }

        /// <summary>The XCP key for a seed of the given resource; false if the library refuses or has no XCP export.</summary>
        public bool computeKey(byte privilege, byte[] seed, out byte[] key)
        {
            var buffer = new byte[byte.MaxValue];
            var length = (byte)buffer.Length;
            var ok = mComputeKey != null && mComputeKey(privilege, (byte)seed.Length, seed, ref length, buffer) == 0;
            key = ok ? buffer[..length] : Array.Empty<byte>();
            return ok;
        }
    }
}
