/*
 * Wraps a serial port that carries newline-terminated text. Initialize opens a port from options
 * fetched at that moment and raises InitializationChanged; Close disposes the port and raises it
 * again. Messages reacts to that signal by moving its DataReceived hook onto whichever port is
 * current, so subscribers keep receiving lines after a reopen. Every line read or written is also
 * echoed to DebugSubject.
 */
using System;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core
{
    internal class SerialPortWrapper : IDisposable
    {
        private const int ReadTimeoutMs = 100;

        internal readonly Subject<string> DebugSubject = new Subject<string>();

        internal readonly Subject<object> InitializationChanged = new Subject<object>();

        private SerialPort? Port;

        /// <summary>
        /// False before Initialize, after Close, and while the port is closed.
        /// </summary>
        internal bool Initialized => Port?.IsOpen ?? false;

        internal readonly IObservable<string> Messages;

        private readonly Func<PortOptions> OptionsRetriever;

        internal SerialPortWrapper(PortOptions options) : this(() => options) { }

        internal SerialPortWrapper(Func<PortOptions> optionsRetriever)
        {
            OptionsRetriever = optionsRetriever;
            // Publish().RefCount() shares one hookup among all subscribers: it is made on the
            // first subscription and torn down when the last one leaves.
            Messages = Observable.Create<string>(observer =>
            {
                // Assigning a new Disposable disposes the previous hookup, so this subscription
                // keeps at most one handler attached.
                var eventConnection = new SerialDisposable();
                void connectEvent()
                {
                    // Captured so the add and remove handlers target the same port even if Port
                    // changes later.
                    var port = Port;
                    eventConnection.Disposable = port == null ? Disposable.Empty : Observable
                        .FromEventPattern<SerialDataReceivedEventHandler, SerialDataReceivedEventArgs>(
                            h => port.DataReceived += h,
                            h => port.DataReceived -= h)
                        .Subscribe(_ =>
                        {
                            // Drains every buffered line per event; read errors such as timeouts
                            // are swallowed and the loop retries while bytes remain. A port that
                            // Close disposes meanwhile ends the loop.
                            try
                            {
                                while (Port?.BytesToRead > 0)
                                {
                                    try
                                    {
                                        // With the 100 ms read timeout, a line whose newline has
                                        // not arrived yet makes ReadLine throw, and the loop keeps
                                        // retrying while bytes remain.
                                        var line = Port?.ReadLine();
                                        if (line == null) continue;
                                        DebugSubject.OnNext(line);
                                        observer.OnNext(line);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        });
                }

                connectEvent();
                // Disposing ends both the port hookup and the reaction to later Initialize and
                // Close calls.
                return new CompositeDisposable(eventConnection, InitializationChanged.Subscribe(_ => connectEvent()));
            })
                .Publish().RefCount();

        }

        internal bool WriteLine(string command)
        {
            // Returns false instead of throwing before Initialize or after Close.
            if (Port == null) return false;
            Port.WriteLine(command);
            DebugSubject.OnNext(command);
            return true;
        }

        internal void WriteBytes(byte[] buffer, int offset, int count)
        {
            Port.Write(buffer, offset, count);
        }

        internal void Initialize()
        {
            var options = OptionsRetriever();
            var port = new SerialPort(options.PortName, options.BaudRate, options.Parity, options.DataBits, options.StopBits)
            {
                Encoding = options.Encoding ?? Encoding.ASCII,
                RtsEnable = options.RtsEnable,
                DtrEnable = options.DtrEnable,
                NewLine = options.NewLine ?? "\n",
                ReadTimeout = ReadTimeoutMs,
            };
            // Port is assigned only after Open succeeds, so a failing open leaves the previous
            // value in place and raises no signal.
            port.Open();
            this.Port = port;
            InitializationChanged.OnNext(null!);
        }

        internal void Close()
        {
            try
            {
                Port?.Dispose();
                InitializationChanged.OnNext(null!);
            }
            catch { }
            // Cleared even when Dispose throws, though in that case the signal is skipped.
            Port = null;
        }

        public void Dispose()
        {
            try
            {
                Close();
                DebugSubject.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// A null Encoding or NewLine leaves SerialPort's own default (ASCII, "\n").
        /// </summary>
        internal record PortOptions(string PortName, int BaudRate = 9600, Parity Parity = Parity.None, int DataBits = 8, StopBits StopBits = StopBits.One, Encoding Encoding = null!, bool RtsEnable = false, bool DtrEnable = true, string? NewLine = null);
    }
}
