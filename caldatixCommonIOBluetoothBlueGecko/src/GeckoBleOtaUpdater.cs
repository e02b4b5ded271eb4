/*
 * Runs a firmware update by loading the image through the file loader in fixed-size chunks and
 * streaming them to an IGeckoBleDevice. Update drives the order: load, OtaBegin, one OtaUpload per
 * chunk, OtaEnd only when every chunk went out, then OtaClose. The device must already be
 * initialised, since the interface it is used through exposes no Initialise. Each state change
 * goes through ReportUpdateState, which stores the latest UpdateStatus in State and pushes it to
 * StateUpdates subscribers. Cancellation is polled before the upload starts and before each chunk,
 * never during a write.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using caldatix.Common.IO.Bluetooth.Exceptions;
using caldatix.Common.Utilities.File;
using caldatix.Common.Utilities.Logging;


namespace caldatix.Common.IO.Bluetooth.BlueGecko
{
    public class GeckoBleOtaUpdater : IGeckoBleOtaUpdater
    {
        /// <summary>
        /// Chunk size handed to the file loader; each chunk becomes one OtaUpload call.
        /// </summary>
        private const int UploadDataChunkSize = 244;

        private readonly IGeckoBleDevice _device;
        private readonly IFileLoader _fileLoader;
        private readonly ILogger _logger;

        /// <summary>
        /// Subscribers see only statuses reported after they subscribe, while State always holds
        /// the most recent one.
        /// </summary>
        private readonly Subject<UpdateStatus> _updateStateSubject;


        public GeckoBleOtaUpdater(IGeckoBleDevice device, IFileLoader fileLoader, ILogger logger)
        {
            _device = device;
            _fileLoader = fileLoader;
            _logger = logger.CreateSectionLogger(nameof(GeckoBleOtaUpdater));
            _updateStateSubject = new Subject<UpdateStatus>();
        }


        public async Task Update(string firmwarePath, CancellationToken token)
        {
            _logger.Info("Loading file: " + firmwarePath);
            await _fileLoader.Load(firmwarePath, UploadDataChunkSize);
            _logger.Info("Starting update");

            // Cancelling before this point returns without touching the device and reports
            // UploadCancelled with a count of 0.
            if (CheckAndReportCancellation(token))
            {
                return;
            }

            var chunksUploaded = 0;
            try
            {
                ReportUpdateState(UpdateState.Uploading, 0);

                await _device.OtaBegin();
                // Upload returns fewer than ChunkCount when it stops early on cancellation.
                chunksUploaded = await Upload(token);

                // OtaEnd tells the device the image is whole, so a mid-upload cancellation sends
                // only OtaClose, and UploadComplete is withheld by the same count check below.
                if (chunksUploaded == _fileLoader.ChunkCount)
                {
                    await _device.OtaEnd();
                }
                try
                {
                    // The OTA Close command may throw an exception, as the Blue Gecko device resets as soon as it receives
                    // the command, and therefore closes the connection.
                    await _device.OtaClose();

                }
                catch (BluetoothException exception)
                {
                    _logger.Warn("OTA Close command may not have completed.");
                    _logger.Error($"{exception.Message} hresult=0x{exception.HResult:X8}");
                    if (exception.InnerException != null)
                    {
                        _logger.Error($"{exception.InnerException.Message} hresult=0x{exception.InnerException.HResult:X8}");
                    }
                    // ignored
                }

                // After a cancellation no UploadComplete is reported, so the last status stays
                // UploadCancelled.
                if (chunksUploaded == _fileLoader.ChunkCount)
                {
                    // All chunks successfully published
                    ReportUpdateState(UpdateState.UploadComplete, chunksUploaded);
                }
            }
            catch (Exception e)
            {
                // Any failure from OtaBegin, a chunk write or OtaEnd reports UploadFailed with the
                // chunks sent so far and then rethrows. A BluetoothException from OtaClose is
                // already caught by the inner block and never reaches here.
                _logger.Error("An error occurred during the update process.");
                _logger.Error(e.Message);
                ReportUpdateState(UpdateState.UploadFailed, chunksUploaded);
                throw;
            }
        }


        /// <summary>
        /// Null until the first report, which is either the Uploading status or a cancellation.
        /// </summary>
        public UpdateStatus State { get; private set; }


        public IObservable<UpdateStatus> StateUpdates => _updateStateSubject.AsObservable();


        private void ReportUpdateState(UpdateState state, int current)
        {
            _logger.Trace($"Update state: {state} ({current} / {_fileLoader.ChunkCount})");
            // Total is read from the loader on each report, so it reflects the count produced by
            // the Load call.
            State = new UpdateStatus(state, current, _fileLoader.ChunkCount);
            _updateStateSubject.OnNext(State);
        }


        private async Task<int> Upload(CancellationToken token)
        {
            var chunkCount = 0;
            foreach (var chunk in _fileLoader.ByteChunks)
            {
                // Checked before each chunk, so a cancellation lets the write in flight finish and
                // sends nothing more.
                if (CheckAndReportCancellation(token))
                {
                    break;
                }

                await _device.OtaUpload(chunk);

                ++chunkCount;
                // Reported after each successful write; for example, the third chunk reports
                // Uploading 3 of ChunkCount.
                ReportUpdateState(UpdateState.Uploading, chunkCount);
            }

            return chunkCount;
        }


        private bool CheckAndReportCancellation(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                // Current is reported as 0 here even when chunks were already sent, so the
                // cancelled status does not carry progress.
                ReportUpdateState(UpdateState.UploadCancelled, 0);
                _logger.Warn("Upload cancelled.");
                return true;
            }

            return false;
        }
    }
}
