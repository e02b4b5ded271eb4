/*
 * Stages of an update; GeckoBleOtaUpdater never reports NotStarted.
 */
namespace caldatix.Common.IO.Bluetooth.BlueGecko
{
    public enum UpdateState
    {
        NotStarted,
        Uploading,
        UploadComplete,
        UploadFailed,
        UploadCancelled,
    }
}
