// Stands in for the IFM2DeviceEvents coclass interface of the FieldMaxII meter's COM server
// (Fieldmax2DLLServer). Declaration only: the server cannot run on this machine.
namespace Fieldmax2DLLServerNET
{
    /// <summary>
    /// The event data object the server passes to its callbacks; its members are those of
    /// _IFM2DeviceEvents.
    /// </summary>
    public interface IFM2DeviceEvents : _IFM2DeviceEvents
    {
    }
}
