/*
 * OTA operations used by the updater, called as begin, chunk uploads, optional end, then close.
 */
using System.Threading.Tasks;


namespace caldatix.Common.IO.Bluetooth.BlueGecko
{
    public interface IGeckoBleDevice
    {
        bool IsOtaModeActive { get; }

        Task OtaBegin();

        Task OtaUpload(byte[] chunk);

        Task OtaEnd();

        Task OtaClose();
    }
}
