using System;

namespace CommsLibrary
{
    /// <summary>
    /// The HID device that UsbHidPort looks for by vendor and product id.
    /// </summary>
    internal class SpecifiedDevice : HIDDevice
    {
        public event DataRecievedEventHandler DataRecieved;
        public event DataSendEventHandler DataSend;

        public override InputReport CreateInputReport()
        {
            return new SpecifiedInputReport(this);
        }

        public static SpecifiedDevice FindSpecifiedDevice(int vendor_id, int product_id)
        {
            return FindDevice<SpecifiedDevice>(vendor_id, product_id);
        }

        protected override void HandleDataReceived(InputReport oInRep)
        {
            if (DataRecieved != null)
            {
                DataRecieved(this, new DataRecievedEventArgs(((SpecifiedInputReport)oInRep).Data));
            }
        }

        public void SendData(byte[] data)
        {
            SpecifiedOutputReport oRep = new SpecifiedOutputReport(this);
            oRep.SendData(data);
            try
            {
                Write(oRep);
            }
            catch (HIDDeviceException)
            {
                // A device that is gone fails the write without throwing: the caller gets no
                // reply, and the removal message closes the port.
                return;
            }
            if (DataSend != null)
            {
                DataSend(this, new DataSendEventArgs(data));
            }
        }
    }
}
