// Stand-in for the operating system's HID calls (the Windows HID and file API that the
// HID layer of CommsLibrary uses: find a device by vendor and product id, open it, read its
// report lengths, read and write reports, close it). This machine has no HID device, so the
// only devices listed are the virtual USB lasers plugged in through Stubs.VirtualUsbLaser.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs;

namespace FileIO
{
    public static class HidFile
    {
        private static readonly Dictionary<long, OpenHandle> handles = new Dictionary<long, OpenHandle>();
        private static long nextHandle = 1;

        private class OpenHandle
        {
            public VirtualUsbLaser Device;
            public BlockingCollection<byte[]> Reports = new BlockingCollection<byte[]>();
            public CancellationTokenSource Closed = new CancellationTokenSource();
        }

        /// <summary>Device paths of the plugged devices with these ids.</summary>
        public static string[] FindDevices(int vendorId, int productId)
        {
            return VirtualUsbLaser.Plugged.Where(d => d.VendorId == vendorId && d.ProductId == productId)
                                          .Select(d => d.Path).ToArray();
        }

        /// <summary>Opens a device by path; IntPtr.Zero when no such device is plugged.</summary>
        public static IntPtr CreateFile(string path)
        {
            VirtualUsbLaser device = VirtualUsbLaser.Plugged.FirstOrDefault(d => d.Path == path);
            if (device == null)
            {
                return IntPtr.Zero;
            }
            lock (handles)
            {
                long id = nextHandle++;
                OpenHandle h = new OpenHandle { Device = device };
                handles[id] = h;
                device.Unplugged += () => h.Closed.Cancel();
                return new IntPtr(id);
            }
        }

        public static bool GetReportLengths(IntPtr handle, out int inputLength, out int outputLength)
        {
            inputLength = outputLength = 0;
            if (Find(handle) == null)
            {
                return false;
            }
            inputLength = outputLength = VirtualUsbLaser.ReportLength;
            return true;
        }

        /// <summary>Sends one output report; false when the device is gone or the report has the wrong length.</summary>
        public static bool WriteFile(IntPtr handle, byte[] report)
        {
            OpenHandle h = Find(handle);
            if (h == null || h.Closed.IsCancellationRequested || report.Length != VirtualUsbLaser.ReportLength)
            {
                return false;
            }
            foreach (byte[] reply in h.Device.Receive(report))
            {
                h.Reports.Add(reply);
            }
            return true;
        }

        /// <summary>Blocks until the next input report; null once the handle is closed or the device unplugged.</summary>
        public static byte[] ReadFile(IntPtr handle)
        {
            OpenHandle h = Find(handle);
            try
            {
                return h == null ? null : h.Reports.Take(h.Closed.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public static void CloseHandle(IntPtr handle)
        {
            OpenHandle h = Find(handle);
            if (h != null)
            {
                h.Closed.Cancel();
                lock (handles)
                {
                    handles.Remove(handle.ToInt64());
                }
            }
        }

        private static OpenHandle Find(IntPtr handle)
        {
            lock (handles)
            {
                OpenHandle h;
                return handles.TryGetValue(handle.ToInt64(), out h) ? h : null;
            }
        }
    }
}
