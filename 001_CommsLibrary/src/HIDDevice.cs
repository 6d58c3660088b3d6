using System;

namespace CommsLibrary
{
    internal abstract class OutputReport : Report
    {
        public OutputReport(HIDDevice oDev)
            : base(oDev)
        {
            this.SetBuffer(new byte[oDev.OutputReportLength]);
        }
    }

    internal class SpecifiedOutputReport : OutputReport
    {
        public SpecifiedOutputReport(HIDDevice oDev)
            : base(oDev)
        {
        }

        public bool SendData(byte[] data)
        {
            byte[] tmpBuffer = Buffer;
            for (int i = 1; i < tmpBuffer.Length; i++)
            {
                tmpBuffer[i] = data[i];
            }
            if (tmpBuffer.Length < data.Length)
            {
                return false;
            }
            return true;
        }
    }

    public class DataRecievedEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public class DataSendEventArgs : EventArgs
    {
        public readonly byte[] data;

        public DataSendEventArgs(byte[] data)
        {
            this.data = data;
        }
    }
}
