/*
 * Opens a HID device by vendor and product id, reads its input and output report lengths, and
 * starts a background thread that reads buffers from the device. Each buffer becomes a new report
 * from the subclass's CreateInputReport and is passed to HandleDataReceived. Output reports are
 * sized from the device's output length, and Write sends one.
 */
using System;
using System.Threading;
using FileIO;

namespace CommsLibrary
{
    /// <summary>
    /// A HID device opened through FileIO. Input reports are read on a thread of their own, each
    /// into a fresh report from CreateInputReport, and handed to HandleDataReceived.
    /// </summary>
    internal abstract class HIDDevice : IDisposable
    {
        private IntPtr m_hHandle = IntPtr.Zero;
        private Thread m_oReader;
        private int m_nInputReportLength;
        private int m_nOutputReportLength;

        public int InputReportLength
        {
            get { return m_nInputReportLength; }
        }

        public int OutputReportLength
        {
            get { return m_nOutputReportLength; }
        }

        /// <summary>
        /// Opens the first device with these ids as a new T, or returns null when none is present.
        /// </summary>
        public static T FindDevice<T>(int nVid, int nPid) where T : HIDDevice, new()
        {
            // Only the first matching path is used, because the loop returns on its first pass; no
            // match gives null, and a failed Initialise throws to the caller.
            foreach (string strPath in HidFile.FindDevices(nVid, nPid))
            {
                T oNewDevice = new T();
                oNewDevice.Initialise(strPath);
                return oNewDevice;
            }
            return null;
        }

        private void Initialise(string strPath)
        {
            // The steps run in order: handle, then report lengths, then the reader thread, so the
            // thread starts only with a valid handle and known lengths.
            m_hHandle = HidFile.CreateFile(strPath);
            if (m_hHandle == IntPtr.Zero)
            {
                throw HIDDeviceException.GenerateWithWinError("Failed to create device file");
            }
            if (!HidFile.GetReportLengths(m_hHandle, out m_nInputReportLength, out m_nOutputReportLength))
            {
                // The handle is closed before throwing, so a failed length read does not leave it
                // open.
                HidFile.CloseHandle(m_hHandle);
                throw HIDDeviceException.GenerateError("Failed to read the report lengths");
            }
            // A background thread does not keep the process alive.
            m_oReader = new Thread(ReadReports) { IsBackground = true };
            m_oReader.Start();
        }

        private void ReadReports()
        {
            byte[] arrData;
            // The loop ends when ReadFile returns null; HandleDataReceived runs on this reader
            // thread, not the caller's.
            while ((arrData = HidFile.ReadFile(m_hHandle)) != null)
            {
                InputReport oInRep = CreateInputReport();
                oInRep.SetData(arrData);
                HandleDataReceived(oInRep);
            }
        }

        protected void Write(OutputReport oOutRep)
        {
            if (!HidFile.WriteFile(m_hHandle, oOutRep.Buffer))
            {
                throw HIDDeviceException.GenerateError("Failed to write the output report");
            }
        }

        public abstract InputReport CreateInputReport();

        protected abstract void HandleDataReceived(InputReport oInRep);

        public void Dispose()
        {
            // Clearing the handle makes a second Dispose do nothing.
            if (m_hHandle != IntPtr.Zero)
            {
                HidFile.CloseHandle(m_hHandle);
                m_hHandle = IntPtr.Zero;
            }
        }
    }

    internal abstract class OutputReport : Report
    {
        public OutputReport(HIDDevice oDev)
            : base(oDev)
        {
            // OutputReportLength is set only by Initialise, so reports must be built after
            // FindDevice.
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
            byte[] reportBuffer = Buffer;
            // Index-aligned copy from 1, so data[0] is ignored and buffer byte 0 stays zero.
            // Example: buffer 65, data 70 copies indices 1 to 64 and returns false.
            for (int i = 1; i < reportBuffer.Length && i < data.Length; i++)
            {
                reportBuffer[i] = data[i];
            }
            if (reportBuffer.Length < data.Length)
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
