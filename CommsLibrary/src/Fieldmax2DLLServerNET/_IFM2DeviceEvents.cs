/*
 * Declares a COM interface identified by its GUID, whose methods and properties are called through
 * fixed dispatch IDs; strings cross as BSTRs and object arguments as interface pointers.
 */
namespace Fieldmax2DLLServerNET
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID must match the COM type this mirrors, since the import attributes bind by identity.
    /// </summary>
    [Guid("38D0D6C9-F21D-4237-AF25-2CEDC92A0284")]
    [TypeIdentifier]
    [ComImport]
    public interface _IFM2DeviceEvents
    {
        [DispId(1610809359)]
        void DisplayErrorToClient();
        [DispId(1610809360)]
        void NotifyData([In, MarshalAs(UnmanagedType.Interface)] IFM2DeviceEvents CallbackData);
        [DispId(1610809361)]
        void NotifyDeviceStatus([In, MarshalAs(UnmanagedType.Interface)] IFM2DeviceEvents CallbackData, [In, MarshalAs(UnmanagedType.Interface)] cFM2Devices DevicesList);
        [DispId(1610809362)]
        void DisplayZeroDeviceProgressToClient();
        string CallbackEvent { [DispId(1745027086)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1745027086)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string CallbackMessage { [DispId(1745027085)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1745027085)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        short DeviceIndex { [DispId(1745027084)] get; [DispId(1745027084)] [param: In] set; }
        string SerialNumber { [DispId(1745027083)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1745027083)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Write-only: only a setter is declared, so the value cannot be read back here.
        /// </summary>
        short ZeroDeviceTimeoutCounter { [DispId(1745027082)] [param: In] set; }
    }
}
