// Stands in for the cFM2ScanForData coclass interface of the FieldMaxII meter's COM server
// (Fieldmax2DLLServer). Declaration only: the server cannot run on this machine.
namespace Fieldmax2DLLServerNET
{
    /// <summary>
    /// Polls the meters of a device list for measurements.
    /// </summary>
    public interface cFM2ScanForData
    {
        void CheckTimer(ref cFM2Devices DevicesList);
        void StopTimer();
    }
}
