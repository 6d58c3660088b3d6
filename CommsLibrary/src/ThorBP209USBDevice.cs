/*
 * Exposes a beam profiler from the Thorlabs.BP2 library as a Device that reports X and Y beam
 * centroids. The static GetDevices checks for the driver DLL and then asks BP209Function to
 * enumerate connected profilers into a serial-to-index dictionary. That list must be filled before
 * a ThorBP209USBDevice is constructed, because its DeviceName setter accepts only listed serials.
 * Open creates a BP209Function, which opens the instrument, configures it and starts a thread-pool
 * loop that caches the latest centroids and slit profiles in public fields. GetParam reads those
 * cached values, and events carry the loop's open and connected changes back to the wrapper.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using Thorlabs.BP2;
using Thorlabs.BP2._64;
using System.Collections.Generic;
using System.Collections;

using SciChart.Charting.Model.DataSeries;

namespace CommsLibrary
{

/// <summary>
    /// Communications class for Thor Labs BP209Usb Beam Profiler.
    /// </summary>
    public class ThorBP209USBDevice : Device
    {
        /// <summary>
        /// DeviceList here is this class's static property, so the serial must already be listed by
        /// GetDevices. An unknown serial sets DeviceInstance to 0 and Connected to false and keeps
        /// the old deviceName.
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                if (DeviceList.ContainsKey(value))
                {
                    deviceName = value;
                    Connected = true;
                    DeviceInstance = DeviceList[value];
                }
                else
                {
                    DeviceInstance = 0; //shouldn't exist
                    Connected = false;
                }
            }
        }

        /// <summary>
        /// Set by GetDevices from the presence of the driver DLL; until GetDevices runs it is false
        /// and Open only marks the device closed.
        /// </summary>
        private static bool DriverPresent = false;
        private string deviceName = "";

        // ThorLbs device variables
        private BP209Function baseDevice;

        /// <summary>
        /// Per-device records from enumeration, in the order whose positions are stored as the
        /// values in deviceList.
        /// </summary>
        private static List<bp2_device> deviceInfo = new List<bp2_device>();
        private static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        public static Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }
        /// <summary>
        /// Substrings GetParam looks for in the function name.
        /// </summary>
        private static ArrayList functionList = new ArrayList { "GetXCentroid", "GetYCentroid" };
        public static ArrayList FunctionList
        {
            get { return functionList; }
        }

        /// <summary>
        /// Set by Open to the series objects of the new BP209Function, which its scan loop clears
        /// and refills; they are null before Open.
        /// </summary>
        public XyDataSeries<double, double> boundXSlitdata;
        public XyDataSeries<double, double> boundYSlitdata;

        public ThorBP209USBDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.ThorLabsBP209USB;
            // Runs the DeviceName setter, which needs GetDevices to have filled the list; the
            // Connected value it may set is overwritten just below.
            DeviceName = deviceSN;
            // Gives the base class the dictionary this static field holds at this moment;
            // GetDevices replaces the field with BP209Function's dictionary, so GetDevices has to
            // be called before constructing.
            base.DeviceList = ThorBP209USBDevice.deviceList;

            Connected = false;
            IsOpen = false;
        }

        public static void GetDevices()
        {
            // Driver presence is judged only by this fixed DLL path; if the file is missing, the
            // lists are emptied and nothing is enumerated.
            if (File.Exists("C:\\Program Files (x86)\\IVI Foundation\\VISA\\WinNT\\Bin\\TLBP2_64.DLL"))
                DriverPresent = true;
            else
                DriverPresent = false;

            deviceList.Clear();
            deviceInfo.Clear();
            if (DriverPresent)
            {
                BP209Function.GetDevices();
                // After enumeration the static fields point at BP209Function's own list and
                // dictionary, so both classes share one set of entries.
                deviceList = BP209Function.deviceList;
                deviceInfo = BP209Function.deviceInfo;
            }
        }

        public override void Open()
        {
            if (DriverPresent)
            {
                // Each Open builds a new BP209Function for the current DeviceName and opens it
                // synchronously. This can block for up to about 2.6 s: 20 drum-speed polls of 100
                // ms plus six 100 ms settling pauses.
                baseDevice = new BP209Function(DeviceName);

                baseDevice.Open();
                base.IsOpen = baseDevice.IsOpen;
                Connected = baseDevice.Connected;
                // The handlers are attached after Open, so the state from Open itself is copied
                // directly above; later changes raised by the scan loop and by Close arrive
                // through these handlers.
                if (DriverPresent)
                    baseDevice.ConnectedChanged += new BP209Function.ConnectedChangedSignature(baseDevice_ConnectedChanged);
                if(DriverPresent)
                    baseDevice.IsOpenChanged += new BP209Function.IsOpenChangedSignature(baseDevice_IsOpenChanged);

                boundXSlitdata = baseDevice.boundXSlitdata;
                boundYSlitdata = baseDevice.boundYSlitdata;
            }
            else
            {
                Connected = false;
                IsOpen = false;
            }
        }

        public override void Close()
        {
            // With a live baseDevice, the wrapper's IsOpen is updated by the IsOpenChanged event
            // that BP209Function.Close raises; Connected is left unchanged on that path.
            if (DriverPresent && baseDevice != null)
            {
                baseDevice.Close();
            }
            else
            {
                IsOpen = false;
                Connected = false;
            }
        }

        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            float centroid = Single.NaN;
            param = 0;
            LastQuery = DateTime.Now;

            // Contains matches substrings and both tests run, so a name containing both texts ends
            // with the Y result. Centroids are truncated to int, so 123.7 becomes 123.
            if (function.Contains("GetXCentroid"))
            {
                success = ReadXCentroid(out centroid);
                param = (int)centroid;
                LastReply = DateTime.Now;
            }


            if (function.Contains("GetYCentroid"))
            {
                success = ReadYCentroid(out centroid);
                param = (int)centroid;
                LastReply = DateTime.Now;
            }

            return success;
        }


        public override bool GetParam(string function, out float param)
        {
            bool success = false;
            // An unrecognised name leaves param as NaN and success false.
            param = Single.NaN;
            LastQuery = DateTime.Now;

            
            if (function.Contains("GetXCentroid"))
            {
                success = ReadXCentroid(out param);
                LastReply = DateTime.Now;
            }

            if (function.Contains("GetYCentroid"))
            {
                success = ReadYCentroid(out param);
                LastReply = DateTime.Now;
            }
            return success;
        }

        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            float centroid = Single.NaN;
            param = "";
            LastQuery = DateTime.Now;

            if (function.Contains("GetXCentroid"))
            {
                success = ReadXCentroid(out centroid);
                // ToString uses the current culture, so the decimal separator depends on machine
                // settings.
                param = centroid.ToString();
                LastReply = DateTime.Now;
            }

            if (function.Contains("GetYCentroid"))
            {
                success = ReadYCentroid(out centroid);
                param = centroid.ToString();
                LastReply = DateTime.Now;
            }
            return success;
        }

        /// <summary>
        /// Returns the value last cached by the scan loop instead of querying the instrument; it
        /// always returns true, with 0 when there is no driver or device.
        /// </summary>
        private bool ReadXCentroid(out float centroid)
        {
            if (DriverPresent && baseDevice != null)
                centroid = baseDevice.XCentroid;
            else
                centroid = 0f;
            return true;
        }

        private bool ReadYCentroid(out float centroid)
        {
            if (DriverPresent && baseDevice != null)
                centroid = baseDevice.YCentroid;
            else
                centroid = 0f;
            return true;
        }

        /// <summary>
        /// Mirrors BP209Function's flag into the wrapper; it runs on whatever thread raised the
        /// event, such as the scan loop's pool thread.
        /// </summary>
        private void baseDevice_IsOpenChanged(object sender, EventArgs args)
        {
            IsOpen = baseDevice.IsOpen;
        }

        private void baseDevice_ConnectedChanged(object sender, EventArgs args)
        {
            Connected = baseDevice.Connected;
        }
    }

    /// <summary>
    /// Owns the TLBP2 session: static enumeration, opening with configuration, a polling loop and
    /// teardown.
    /// </summary>
    public class BP209Function : IDisposable
    {
        /// <summary>
        /// Compared with the second segment of each resource string, so only devices that match
        /// this vendor ID are listed.
        /// </summary>
        private const string ThorLabsVendorID = "1313";

        private TLBP2 bp2Device;
        /// <summary>
        /// Polling flag that ScanThread checks on each pass; cleared by Close, by Dispose and by
        /// the loop's own error path.
        /// </summary>
        private bool ThreadRunning;
        private string deviceName;

        public static List<bp2_device> deviceInfo = new List<bp2_device>();
        public static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        /// <summary>
        /// Written by ScanThread and read without locking by the wrapper's ReadXCentroid and
        /// ReadYCentroid.
        /// </summary>
        public float XCentroid;
        public float YCentroid;
        public XyDataSeries<double, double> boundXSlitdata;
        public XyDataSeries<double, double> boundYSlitdata;
        
        /// <summary>
        /// Reused buffers for four slit channels, refilled on every scan; the loop reads channel 0
        /// as X and channel 1 as Y.
        /// </summary>
        private bp2_slit_data[] bp2SlitData = new bp2_slit_data[4];
        private bp2_calculations[] bp2Calculations = new bp2_calculations[4];

        /// <summary>
        /// BP209Function initializes an instance of the BP209Function class,
        /// referencing the ThorLabs example.
        /// </summary>
        public BP209Function(string deviceSN)
        {
            deviceName = deviceSN;
        }

        /// <summary>
        /// The finalizer calls Dispose, which releases the session and raises IsOpenChanged.
        /// </summary>
        ~BP209Function()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Stops the scan loop at its next check before the session is released.
            ThreadRunning = false;

            if (bp2Device != null)
            {
                bp2Device.Dispose();
                bp2Device = null;
                // The release is followed by a forced collection and a 100 ms pause, and
                // IsOpenChanged then tells the wrapper the device is closed.
                System.GC.Collect();
                Thread.Sleep(100);
                IsOpen = false;
                if (IsOpenChanged != null)
                    IsOpenChanged(this, new EventArgs());
            }
        }

        public delegate void ConnectedChangedSignature(object sender, EventArgs args);
        public event ConnectedChangedSignature ConnectedChanged;
        public bool Connected;

        public delegate void IsOpenChangedSignature(object sender, EventArgs args);
        public event IsOpenChangedSignature IsOpenChanged;
        public bool IsOpen;

        public static void GetDevices()
        {
            // Both static collections are emptied first, so a repeat call rebuilds the list from
            // scratch.
            deviceList.Clear();
            deviceInfo.Clear();
            TLBP2 tempBP2 = null;
            try
            {
                int result;
                // A session made with a zero handle serves only for enumeration and is disposed on
                // every path.
                tempBP2 = new TLBP2(IntPtr.Zero);
                if (tempBP2 != null)
                {
                    // find connected devices
                    uint deviceCount;
                    // Two-call pattern: the first call, with a null array, returns only the count;
                    // the array is then sized and filled by the second call. A result of 0 means
                    // success.
                    result = tempBP2.get_connected_devices(null, out deviceCount);
                    if (result == 0 && deviceCount > 0)
                    {
                        bp2_device[] devices = new bp2_device[deviceCount];
                        result = tempBP2.get_connected_devices(devices, out deviceCount);
                        if (result == 0 && deviceCount > 0)
                        {
                            for (int i = 0; i < deviceCount; i++)
                            {
                                deviceInfo.Add(devices[i]);

                                // Splits on ':' and drops empty parts, so for a string shaped
                                // A::B::C::D::E, items[1] is B and items[3] is D. D becomes the
                                // key, and i, the device's position in deviceInfo, becomes the
                                // value. Non-matching devices stay in deviceInfo, so the stored
                                // indices can skip numbers.
                                string[] items = deviceInfo[i].ResourceString.Split(new char[] { ':', ':' }, StringSplitOptions.RemoveEmptyEntries);
                                if (items[1].Contains(ThorLabsVendorID))
                                {
                                    // Add throws on a duplicate serial; the catch below then ends
                                    // enumeration with the entries added so far.
                                    deviceList.Add(items[3], i);
                                }
                            }
                            tempBP2.Dispose();
                            tempBP2 = null;
                        }
                        else
                        {
                            tempBP2.Dispose();
                            tempBP2 = null;
                        }
                    }
                    else
                    {
                        tempBP2.Dispose();
                        tempBP2 = null;
                    }
                }
            }
            catch
            {
                // Any exception is swallowed; the session is disposed and the lists keep whatever
                // was added before the failure.
                if (tempBP2 != null)
                    tempBP2.Dispose();
            }
        }


        public void Open()
        {
            // Does nothing if already open; with no enumerated devices the session is marked
            // disconnected and closed.
            if (!IsOpen)
            {
                if (deviceInfo.Count != 0)
                {
                    boundXSlitdata = new XyDataSeries<double, double>(0);
                    boundYSlitdata = new XyDataSeries<double, double>(0);

                    ushort periphState; double actualSpeed; double drumSpeed; int tries;

                    foreach (bp2_device device in deviceInfo)
                    {
                        // Opens the first device whose resource string contains deviceName and
                        // stops there; an empty deviceName matches none. Devices before the match
                        // call Close, which, while no session exists, only clears the flag and
                        // pauses 100 ms.
                        if (deviceName.Length > 0 && device.ResourceString.Contains(deviceName))
                        {
                            try
                            {
                                bp2Device = new TLBP2(device.ResourceString, false, false);
                            }
                            catch
                            {
                                Connected = false;
                                Close();
                            }
                            
                            if (bp2Device != null)
                            {
                                try
                                {
                                    drumSpeed = 0d;
                                    tries = 0;
                                    // Requests drum speed 10, then polls get_drum_speed every 100
                                    // ms until it reads back exactly 10 or 20 tries pass, about 2
                                    // s; the loop ends without error even if the speed never reads
                                    // 10.
                                    bp2Device.set_drum_speed_ex(10d, out periphState, out actualSpeed);
                                    while (drumSpeed != 10 && tries < 20)
                                    {
                                        try
                                        {
                                            bp2Device.get_drum_speed(out drumSpeed);
                                        }
                                        catch (ExternalException ex)
                                        {
                                            // This one error code is tolerated and retried; any
                                            // other ExternalException goes to the outer catch,
                                            // which leaves Connected true and IsOpen false.
                                            if (ex.ErrorCode != -1074001659)
                                            {
                                                throw ex;
                                            }
                                        }
                                        Thread.Sleep(100);
                                        ++tries;
                                    }

                                    // Enables position correction, auto gain and speed correction,
                                    // then sets reference positions for channels 0 to 3,
                                    // alternating +100 and -100, with 100 ms between calls.
                                    bp2Device.set_position_correction(true);
                                    Thread.Sleep(100);
                                    bp2Device.set_auto_gain(true);
                                    Thread.Sleep(100);
                                    bp2Device.set_speed_correction(true);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position(0, 4, 100.0);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position(1, 4, -100.0);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position(2, 4, 100.0);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position(3, 4, -100.0);

                                    // Only after every setting succeeds is the session marked open
                                    // and the polling loop queued on the thread pool.
                                    Connected = true;
                                    IsOpen = true;
                                    ThreadRunning = true;
                                    ThreadPool.QueueUserWorkItem(new WaitCallback(ScanThread));
                                }
                                catch
                                {
                                    Connected = true;
                                    IsOpen = false;
                                }
                            }
                            else
                            {
                                Connected = false;
                                Close();
                            }
                            break;
                        }
                        else
                        {
                            Connected = false;
                            Close();
                        }
                    }
                }
                else
                {
                    Connected = false;
                    Close();
                }
            }
        }

        public void Close()
        {
            // Clearing the flag lets the scan loop exit at its next check; the session is disposed
            // only when IsOpen is true, and IsOpenChanged then informs the wrapper.
            ThreadRunning = false;
            Thread.Sleep(100);
            if (bp2Device != null)
            {
                if (IsOpen)
                {
                    bp2Device.Dispose();
                    bp2Device = null;
                    Thread.Sleep(100);
                    IsOpen = false;
                    if (IsOpenChanged != null)
                        IsOpenChanged(this, new EventArgs());
                }
            }
        }

        private void ScanThread(object stateInfo)
        {
            Thread.CurrentThread.Name = "ThorBP209ScanThread";
            // With the 200 ms sleep at the end of each pass, the loop takes about five readings
            // per second.
            while (ThreadRunning)
            {
                double timestamp;
                float callbackInterval;
                ushort status = 0;

                if (bp2Device != null)
                {
                    try
                    {
                        bp2Device.get_device_status(out status);
                        // Results are taken only when the scan call returns 0 and bit value 2 of
                        // the device status is set; otherwise the previous centroids and series
                        // remain.
                        if (bp2Device.get_slit_scan_data(bp2SlitData, bp2Calculations, out timestamp, out callbackInterval, null) == 0 && (status & 2) == 2)
                        {
                            XCentroid = bp2Calculations[0].CentroidPos;
                            YCentroid = bp2Calculations[1].CentroidPos;

                            // Each series is cleared and refilled with SlitSampleCount position
                            // and intensity pairs, so it holds only the latest scan.
                            boundXSlitdata.Clear();
                            for (int m = 0; m < bp2SlitData[0].SlitSampleCount; m++)
                            {
                                boundXSlitdata.Append(bp2SlitData[0].SlitSamplesPositions[m], bp2SlitData[0].SlitSamplesIntensities[m]);
                            }

                            boundYSlitdata.Clear();
                            for (int m = 0; m < bp2SlitData[1].SlitSampleCount; m++)
                            {
                                boundYSlitdata.Append(bp2SlitData[1].SlitSamplesPositions[m], bp2SlitData[1].SlitSamplesIntensities[m]);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception ends polling: ConnectedChanged reports the disconnect, and
                        // Close disposes the still-open session and raises IsOpenChanged.
                        Connected = false;
                        if (ConnectedChanged != null)
                            ConnectedChanged(this, new EventArgs());
                        ThreadRunning = false;
                        Close();
                    }

                    Thread.Sleep(200);
                }
            }
        }
    }

}
