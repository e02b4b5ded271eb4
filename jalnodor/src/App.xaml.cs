using System;
using jalnodor.Core.Utilities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using System.Windows;


namespace jalnodor;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    public App()
    {
        InitializeComponent();
    }

    [STAThread]
    static int Main(string[] args)
    {
        var splash_screen = new SplashScreen("splash_screen.png");
        splash_screen.Show(autoClose: true, topMost: true);
        IHostApplicationLifetime? lifetime = null;
        // Declared here, not with using in the try, so that the finally block still has the host
        // to stop before it is disposed.
        IHost? host = null;
        try
        {
            MainWindow mainWindow = new();
            // Created before the host so the web startup and the window share this one instance.
            Backend backend = new(mainWindow);

            var application = new App
            {
                MainWindow = mainWindow,
            };
            host = Host
                .CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // The factory returns the existing backend, so the host never constructs its
                    // own Backend.
                    webBuilder
                        .UseStartup<Backend>(_ => backend)
                        .UseUrls("http://localhost:10000");
                })
                .ConfigureServices((context, _) =>
                {
                    // Runs during Build, so the file logger is in place before the startup message
                    // below.
                    Log.Logger = Logging.MakeDefaultLogger(context.Configuration, logFileName: "jalnodor.log");
                })
                .Build();

            // Kept for the finally block, and stays null if building the host throws.
            lifetime = host.Services.GetService<IHostApplicationLifetime>();

            Log.Information("Starting 1System version {Version}", ThisAssembly.VersionExtended);
            // Start returns once the server is up, leaving this STA thread free for the WPF
            // message loop.
            host.Start();

            // Blocks until the main window closes.
            application.Run(mainWindow);
            return 0;
        }
        catch (Exception e)
        {
            // Without an App yet, as when the window or the backend fails to construct, the dialog
            // runs on this thread's own dispatcher.
            (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher)
                .Invoke(() => {
                    splash_screen.Close(new TimeSpan(0));
                    var messageBoxText = $"Host terminated unexpectedly\n\nDetails:\n{e.Message}!";
                    // MessageBox refuses a null owner, so without a main window the dialog has none.
                    if (Application.Current?.MainWindow is { } owner)
                        MessageBox.Show(
                            owner: owner,
                            messageBoxText: messageBoxText,
                            caption: "1System",
                            button: MessageBoxButton.OK,
                            icon: MessageBoxImage.Error);
                    else
                        MessageBox.Show(
                            messageBoxText: messageBoxText,
                            caption: "1System",
                            button: MessageBoxButton.OK,
                            icon: MessageBoxImage.Error);
                    return 1;
                });

            return 1;
        }
        finally
        {
            lifetime?.StopApplication();
            // Stops the web server in order, while the log is still open for its shutdown messages.
            host?.StopAsync().GetAwaiter().GetResult();
            host?.Dispose();
            Log.CloseAndFlush();
        }
    }
}
