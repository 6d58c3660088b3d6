/*
 * Defines the exception type for HID device errors, with factories that format the message and can
 * append the last Win32 error code as eight hex digits.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CommsLibrary
{
    internal class HIDDeviceException : System.ApplicationException
    {
        public HIDDeviceException(string strMessage)
            : base(strMessage)
        {
        }
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            return (new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}", strMessage, Marshal.GetLastWin32Error())));
        }
        public static HIDDeviceException GenerateError(string strMessage)
        {
            return (new HIDDeviceException(string.Format("Msg:{0}", strMessage)));
        }
    }
}
