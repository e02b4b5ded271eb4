using System.Runtime.InteropServices;

namespace caldatix.Common.IO.Bluetooth.Windows;

/// <summary>
/// Sets the scan parameters of the first Bluetooth radio. Windows scans for advertisements with a short
/// duty cycle of its own; an LE scan request sent to the radio driver overrides it for as long as the
/// request is outstanding, so it is sent from a background thread that it keeps busy.
/// </summary>
public static class BetterScanner
{
    /// <summary>The radio driver's IOCTL that starts an LE scan with the given parameters.</summary>
    private const uint IoctlLeScan = 0x41118c;

    [StructLayout(LayoutKind.Sequential)]
    private struct BLUETOOTH_FIND_RADIO_PARAMS
    {
        public uint dwSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LE_SCAN_REQUEST
    {
        public int scanType;
        public ushort scanInterval;
        public ushort scanWindow;
    }

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS parameters, out IntPtr radio);

    [DllImport("bthprops.cpl", SetLastError = true)]
    private static extern bool BluetoothFindRadioClose(IntPtr find);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr device, uint ioControlCode, ref LE_SCAN_REQUEST inBuffer, int inBufferSize,
        IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

    /// <summary>
    /// scanType 0 is passive, 1 active; interval and window are in units of 0.625 ms, so (0, 120, 120)
    /// scans passively 75 ms out of every 75 ms. Without a radio the request fails and nothing changes.
    /// </summary>
    public static void StartScanner(int scanType, ushort scanInterval, ushort scanWindow)
    {
        var thread = new Thread(() =>
        {
            var parameters = new BLUETOOTH_FIND_RADIO_PARAMS { dwSize = (uint)Marshal.SizeOf<BLUETOOTH_FIND_RADIO_PARAMS>() };
            var find = BluetoothFindFirstRadio(ref parameters, out var radio);
            if (find == IntPtr.Zero)
            {
                return;
            }
            BluetoothFindRadioClose(find);

            var request = new LE_SCAN_REQUEST { scanType = scanType, scanInterval = scanInterval, scanWindow = scanWindow };
            DeviceIoControl(radio, IoctlLeScan, ref request, Marshal.SizeOf<LE_SCAN_REQUEST>(), IntPtr.Zero, 0, out _, IntPtr.Zero);
            CloseHandle(radio);
        })
        {
            IsBackground = true,
            Name = "BetterScanner"
        };
        thread.Start();
    }
}
