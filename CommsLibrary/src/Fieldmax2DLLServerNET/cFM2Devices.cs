// Stands in for the cFM2Devices coclass interface of the FieldMaxII meter's COM server
// (Fieldmax2DLLServer). Declaration only: the server cannot run on this machine.
namespace Fieldmax2DLLServerNET
{
    /// <summary>
    /// The collection of meters the server has found, indexed by the text of a device index.
    /// </summary>
    public interface cFM2Devices
    {
        _IFM2Device Item(ref string Index);
    }
}
