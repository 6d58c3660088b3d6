// Stands in for the _IFM2Listener interface of the FieldMaxII meter's COM server
// (Fieldmax2DLLServer). Declaration only: the server cannot run on this machine.
namespace Fieldmax2DLLServerNET
{
    /// <summary>
    /// Receives the server's device notifications and hands them to the client's callback object.
    /// </summary>
    public interface _IFM2Listener
    {
        IFM2DeviceEvents DeviceEvents { get; set; }
    }
}
