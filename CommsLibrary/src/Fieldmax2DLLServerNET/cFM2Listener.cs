// Stands in for the cFM2Listener coclass interface of the FieldMaxII meter's COM server
// (Fieldmax2DLLServer). Declaration only: the server cannot run on this machine.
namespace Fieldmax2DLLServerNET
{
    /// <summary>
    /// The listener object, created from its CLSID; its members are those of _IFM2Listener.
    /// </summary>
    public interface cFM2Listener : _IFM2Listener
    {
    }
}
