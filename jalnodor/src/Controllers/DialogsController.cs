/*
 * Lets HTTP callers use native Windows file dialogs in the hosting WPF application and export a
 * diagnostics archive. ReadFile and WriteFile show an open or save dialog on the UI thread through
 * the dispatcher, then call one of two continuations depending on whether a path was chosen. The
 * readFile endpoint returns the chosen file's text or 204, and writeFile reads the request body,
 * then writes it to the chosen path or returns 204. createAppInformation builds an app info zip,
 * adds packages fetched from the service provider, and offers it in a save dialog, deleting it if
 * the user cancels.
 */
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Win32;

namespace jalnodor.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class DialogsController : ControllerBase
    {
        private readonly Core.IDcsServiceProvider Client;
        private readonly Core.License.LicenseCheck LicenseCheck;

        public DialogsController(Core.IDcsServiceProvider client, Core.License.LicenseCheck licenseCheck)
        {
            Client = client;
            LicenseCheck = licenseCheck;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks until the dialog closes, so filePath is settled before it is
        /// tested; a cancelled dialog (ShowDialog false or null) leaves it null and the no-content
        /// continuation runs. T lets each caller pick its own result type.
        /// </summary>
        public static T ReadFile<T>(string filter, string title, Func<T> noContentContinuation, Func<string, T> okContinuation)
        {
            string? filePath = null;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new OpenFileDialog
                {
                    Filter = filter ?? "",
                    Title = title,
                    Multiselect = false
                };
                if (dialog.ShowDialog(System.Windows.Window.GetWindow(System.Windows.Application.Current.MainWindow)) == true)
                {
                    filePath = dialog.FileName;
                }
            });
            if (filePath != null)
            {
                return okContinuation(filePath);
            }
            return noContentContinuation();
        }


        [HttpGet("readFile")]
        public ActionResult<string?> ReadFile(string filter, string title)
        {
            // On a chosen file its whole text becomes the 200 body; on cancel the result is 204 No
            // Content.
            return ReadFile<ActionResult<string?>>(filter, title, () => NoContent(), (filePath) =>  System.IO.File.ReadAllText(filePath));
        }

        [HttpPost("writeFile")]
        public static T WriteFile<T>(string filter, string title, string suggestedName, Func<T> noContentContinuation, Func<string, T> okContinuation)
        {
            // Same pattern as ReadFile with a save dialog; a null suggested name becomes an empty
            // file name.
            string? filePath = null;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new SaveFileDialog
                {
                    Filter = filter ?? "",
                    Title = title,
                    FileName = suggestedName ?? "",
                };
                if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
                {
                    filePath = dialog.FileName;
                }
            });
            if (filePath != null)
            {
                return okContinuation(filePath);
            }
            return noContentContinuation();
        }

        [HttpPost("writeFile")]
        public async Task<IActionResult> WriteFile(string filter, string title, string suggestedName)
        {
            // The body is read completely before the dialog opens, so it is consumed even when the
            // user then cancels.
            var reader = new StreamReader(Request.Body);
            var contents = await reader.ReadToEndAsync();
            // With T as Task<IActionResult>, the file write starts after Dispatcher.Invoke
            // returns, so it runs on the request thread rather than the UI thread.
            return await WriteFile<Task<IActionResult>>(filter, title, suggestedName, () => Task.FromResult<IActionResult>(NoContent()),
                async (string filePath) =>
                {
                    await System.IO.File.WriteAllTextAsync(filePath, contents);
                    return Ok();
                });
        }

        [HttpGet("createAppInformation")]
        public async Task CreateAppInformation()
        {
            // With mode None only the mode name is recorded; any other mode adds its expiration
            // date in parentheses.
            string licenseMode = LicenseCheck.LicenseMode == Core.License.LicenseMode.None ? $"{LicenseCheck.LicenseMode}" : $"{LicenseCheck.LicenseMode} (expires: {LicenseCheck.LicenseExpirationDate})";
            // A null path ends the request at once, with no dialog and no archive changes.
            var filePath = await Core.Utilities.Logging.CreateAppInfo(0, ("License", licenseMode));
            if (filePath == null)
            {
                return;
            }
            // Each optional package is added only when present and non-empty. Each block opens the
            // archive in Update mode and disposes it at the end of that block, so the second open
            // sees the first entry saved.
            var appInfo = await Client.GetAppInfo();
            if (appInfo != null)
            {
                if (appInfo.FullInfoPackageContents != null && appInfo.FullInfoPackageContents.Length > 0)
                {
                    using var archive = System.IO.Compression.ZipFile.Open(filePath, System.IO.Compression.ZipArchiveMode.Update);
                    // Entries are stored without compression.
                    var entry = archive.CreateEntry("DCS.zip", System.IO.Compression.CompressionLevel.NoCompression);
                    using var stream = entry.Open();
                    stream.Write(appInfo.FullInfoPackageContents);
                }
                if (appInfo.DongleTrace != null && appInfo.DongleTrace.Length > 0)
                {
                    using var archive = System.IO.Compression.ZipFile.Open(filePath, System.IO.Compression.ZipArchiveMode.Update);
                    var entry = archive.CreateEntry("DongleTrace.zip", System.IO.Compression.CompressionLevel.NoCompression);
                    using var stream = entry.Open();
                    stream.Write(appInfo.DongleTrace);
                }
            }
            // The archive's generated name is offered as the default, in the user's Documents
            // folder.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "AppInfo files (*.zip)|*.zip",
                    Title = "Save AppInfo file...",
                    FilterIndex = 0,
                    DefaultExt = ".zip",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    FileName = Path.GetFileName(filePath)
                };

                if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
                {
                    try
                    {
                        // The dialog has asked before replacing a file. Move and delete errors are
                        // swallowed, and the response is the same whether or not they succeed.
                        System.IO.File.Move(filePath, dialog.FileName, overwrite: true);
                    }
                    catch { }
                }
                else
                {
                    // On cancel the generated archive is deleted so it is not left behind; as with
                    // Move, a failure is ignored.
                    try
                    {
                        System.IO.File.Delete(filePath);
                    }
                    catch { }
                }
            });
        }
    }
}
