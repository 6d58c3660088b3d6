/*
 * Keeps SpecifiedDevice in step with whether a HID device with VendorId and ProductId is attached,
 * and re-raises that device's received and sent data as this port's own events. The owning window
 * must pass each message it gets to ParseMessages. ParseMessages raises the general arrival or
 * removal event and then calls CheckDevicePresent. CheckDevicePresent compares the state before
 * and after a search, so the specified-device events fire only when that device really appears or
 * goes.
 */
using System;
using System.Windows.Forms;
using FileIO;

namespace CommsLibrary
{
    /// <summary>
    /// Finds the HID device with VendorId and ProductId, passes on its reports and tells when
    /// devices arrive or leave (from the window's WM_DEVICECHANGE messages).
    /// </summary>
    internal class UsbHidPort
    {
        /// <summary>
        /// These are the Windows codes for the device-change message and for its arrival and
        /// remove-complete events, which arrive in the message's WParam.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private IntPtr handle;

        public int VendorId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// Null whenever no matching device is known; only CheckDevicePresent assigns it.
        /// </summary>
        public SpecifiedDevice SpecifiedDevice { get; private set; }

        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event DataRecievedEventHandler OnDataRecieved;
        public event EventHandler OnDataSend;

        /// <summary>
        /// Keeps the window handle whose device-change messages are passed to ParseMessages.
        /// </summary>
        public void RegisterHandle(IntPtr Handle)
        {
            handle = Handle;
        }

        /// <summary>
        /// Other messages, and device-change codes other than arrival and remove-complete, are
        /// ignored. The general event fires before the check, so its handlers still see
        /// SpecifiedDevice as it was before this change.
        /// </summary>
        public void ParseMessages(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                switch (m.WParam.ToInt32())
                {
                    case DBT_DEVICEARRIVAL:
                        OnDeviceArrived?.Invoke(this, EventArgs.Empty);
                        CheckDevicePresent();
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        OnDeviceRemoved?.Invoke(this, EventArgs.Empty);
                        CheckDevicePresent();
                        break;
                }
            }
        }

        /// <summary>
        /// A known device is dropped only when a fresh search lists no HID device with the ids;
        /// while none is known, one is searched for. If the device is known and still listed,
        /// nothing changes and no specified-device event fires.
        /// </summary>
        public void CheckDevicePresent()
        {
            bool wasPresent = SpecifiedDevice != null;
            if (wasPresent && HidFile.FindDevices(VendorId, ProductId).Length == 0)
            {
                SpecifiedDevice.Dispose();
                SpecifiedDevice = null;
            }
            else if (!wasPresent)
            {
                SpecifiedDevice = SpecifiedDevice.FindSpecifiedDevice(VendorId, ProductId);
                if (SpecifiedDevice != null)
                {
                    // Handlers go on each newly found SpecifiedDevice object and forward the
                    // original sender, which is the device, not this port.
                    SpecifiedDevice.DataRecieved += (sender, args) => OnDataRecieved?.Invoke(sender, args);
                    SpecifiedDevice.DataSend += (sender, args) => OnDataSend?.Invoke(sender, args);
                }
            }
            // Comparing wasPresent with the new state makes each event fire once per real change.
            // For example, two arrival messages for unrelated devices raise OnDeviceArrived twice
            // but OnSpecifiedDeviceArrived at most once.
            if (!wasPresent && SpecifiedDevice != null)
            {
                OnSpecifiedDeviceArrived?.Invoke(this, EventArgs.Empty);
            }
            else if (wasPresent && SpecifiedDevice == null)
            {
                OnSpecifiedDeviceRemoved?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
