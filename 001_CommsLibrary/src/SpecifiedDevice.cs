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
            Write(oRep);
            if (DataSend != null)
            {
                DataSend(this, new DataSendEventArgs(data));
            }
        }
    }
}
