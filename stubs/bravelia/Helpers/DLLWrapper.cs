// Stand-in for the third-party bravelia library: the native library loader (DLLWrapper), the byte-buffer
// to struct helper and the progress event arguments. Written from the callers in the Peak and Vector providers and the DCS only.
using System.Runtime.InteropServices;

namespace bravelia.Helpers
{
    /// <summary>Loads a vendor driver by name (or path) and binds its exports as delegates by name.</summary>
    public abstract class DLLWrapper : IDisposable
    {
        protected IntPtr mHandle;

        protected DLLWrapper(string library)
        {
            FilePath = library;
            mHandle = NativeLibrary.Load(library);
        }

        public string FilePath { get; }

        /// <summary>Null when the library has no such export.</summary>
        protected T? createDelegate<T>(string export) where T : Delegate
        {
            var address = GetProcAddress(mHandle, export);
            return address == IntPtr.Zero ? null : createDelegate<T>(address);
        }

        public static IntPtr GetProcAddress(IntPtr library, string export) =>
            NativeLibrary.TryGetExport(library, export, out var address) ? address : IntPtr.Zero;

        public static T createDelegate<T>(IntPtr address) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(address);

        public virtual void Dispose()
        {
            if (mHandle != IntPtr.Zero)
                NativeLibrary.Free(mHandle);
            mHandle = IntPtr.Zero;
        }
    }

    public static class Extensions
    {
        /// <summary>Reads a formatted class or struct from the start of a buffer; false if the buffer is too short.</summary>
        public static bool convertToReference<T>(this byte[] src, out T result)
        {
            result = default!;
            if (src.Length < Marshal.SizeOf<T>())
                return false;
            var pin = GCHandle.Alloc(src, GCHandleType.Pinned);
            try
            {
                result = Marshal.PtrToStructure<T>(pin.AddrOfPinnedObject())!;
                return true;
            }
            finally
            {
                pin.Free();
            }
        }
    }

    public class ProgressArgs(int percent) : EventArgs
    {
        public int Percent { get; } = percent;
        /// <summary>Set by a handler to stop the running operation.</summary>
        public bool Cancel { get; set; }
    }
}
