// Stands in for the cFM2ScanUSBForChange coclass interface of the FieldMaxII meter's COM server
// (Fieldmax2DLLServer). Declaration only: the server cannot run on this machine.
namespace Fieldmax2DLLServerNET
{
    /// <summary>
    /// Watches the USB bus for meters being added or removed and reports them to a listener.
    /// </summary>
    public interface cFM2ScanUSBForChange
    {
        void CheckTimer(ref _IFM2Listener Listener);
        void StopTimer();
    }
}
