using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using Microsoft.Win32.SafeHandles;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core.Tests;

/// <summary>
/// Test double of the BLE dongle: the far end of a pseudo-terminal whose near end DongleApi opens
/// as its serial port. Every AT line gets the C/A/E reply lines, the stop byte gets its
/// confirmation, and advertisements are reported only while a scan runs.
/// </summary>
public sealed class FakeDongle : IDisposable
{
    static FakeDongle()
    {
        // A pseudo-terminal has no modem lines, so SerialPort's DTR and RTS calls do nothing here.
        var stream = typeof(SerialPort).Assembly.GetType("System.IO.Ports.SerialStream")!;
        var skip = new HarmonyMethod(typeof(FakeDongle).GetMethod(nameof(Skip), BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var name in new[] { "set_DtrEnable", "set_RtsEnable", "RtsEnabledNative" })
        {
            new Harmony(nameof(FakeDongle)).Patch(stream.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic), prefix: skip);
        }
    }

    static bool Skip() => false;

    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);

    readonly FileStream Master;
    readonly List<string> Received = new();
    int Counter;
    volatile bool Scanning;

    public readonly string PortName;

    /// <summary>The err of the reply to a command line; 0 (success) unless a test says otherwise.</summary>
    public Func<string, int> ErrorFor = _ => 0;

    /// <summary>Lines sent after the reply to a command line.</summary>
    public Func<string, string[]> After = _ => [];

    public FakeDongle()
    {
        var fd = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
        grantpt(fd);
        unlockpt(fd);
        PortName = Marshal.PtrToStringAnsi(ptsname(fd))!;
        Master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        new Thread(Read) { IsBackground = true }.Start();
    }

    /// <summary>A DongleApi on this dongle, once its initialization has run.</summary>
    public DongleApi Start()
    {
        var api = new DongleApi(PortName);
        WaitFor("AT+CONNPARAM=");
        lock (api.CommandProcessorLock) { }
        return api;
    }

    public void Send(params string[] lines)
    {
        lock (Master)
        {
            foreach (var line in lines)
            {
                Master.Write(Encoding.UTF8.GetBytes(line + "\r\n"));
            }
            Master.Flush();
        }
    }

    public void Advertise(int type, string data)
    {
        if (Scanning)
        {
            Send($$"""{"SF":1,"rssi":-60,"addr":"AA:BB:CC:DD:EE:FF","type":{{type}},"data":"{{data}}"}""");
        }
    }

    public int Count(string prefix)
    {
        lock (Received) return Received.Count(c => c.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>Waits until the dongle has handled that many lines starting with the prefix.</summary>
    public void WaitFor(string prefix, int count = 1)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        lock (Received)
        {
            while (Received.Count(c => c.StartsWith(prefix, StringComparison.Ordinal)) < count)
            {
                if (!Monitor.Wait(Received, deadline - DateTime.UtcNow)) throw new TimeoutException(prefix);
            }
        }
    }

    void Read()
    {
        var line = new StringBuilder();
        try
        {
            int b;
            while ((b = Master.ReadByte()) >= 0)
            {
                if (b == 0x03) Handle("\u0003");
                else if (b == '\n') { Handle(line.ToString().TrimEnd('\r')); line.Clear(); }
                else line.Append((char)b);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // the port was closed
        }
    }

    void Handle(string command)
    {
        if (command == "\u0003")
        {
            Scanning = false;
            Send("""{"evt":{"type":"confirm","state":"advertisingStopped"}}""");
        }
        else if (command.StartsWith("AT"))
        {
            var c = ++Counter;
            var err = ErrorFor(command);
            Send($$"""{"C":{{c}},"cmd":"{{command}}"}""",
                $$"""{"A":{{c}},"err":{{err}},"errMsg":"{{(err == 0 ? "ok" : "failed")}}"}""",
                $$"""{"E":{{c}},"nol":3}""");
            Scanning |= err == 0 && command == "AT+FINDSCANDATA=";
            Send(After(command));
        }

        lock (Received)
        {
            Received.Add(command);
            Monitor.PulseAll(Received);
        }
    }

    public void Dispose() => Master.Dispose();
}
