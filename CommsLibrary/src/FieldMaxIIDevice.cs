/*
 * Wraps a power meter reached through the Fieldmax2DLLServerNET COM server as a Device that
 * reports power and wavelength. The first constructor call creates the COM listener and scanners
 * from their class IDs, hooks a private cFM2Notify object into them and waits up to
 * detectionTimeout for a probe. Every later instance reuses that static state and only copies the
 * detection result. cFM2Notify receives the server callbacks, fills the static serial-to-index
 * dictionary and keeps the selected device. Open starts the data scanner on that device, and the
 * GetParam overloads route a function name to ReadPower or ReadWavelength, which read from the
 * selected device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fieldmax2DLLServerNET;
using System.Runtime.InteropServices;
using System.Threading;

namespace CommsLibrary
{
#region FieldMaxIIDevice Class

    /// <summary>
    /// Communications class for Coherent FieldMaxII power meter.
    /// </summary>
    public class FieldMaxIIDevice : Device
    {
        /// <summary>
        /// Set once the first constructor has run detection; every later construction skips the COM
        /// setup and reuses the static objects below.
        /// </summary>
        private static bool detectionDone = false;
        /// <summary>
        /// Serial number to device index, filled by cFM2Notify.NotifyData on each ProbeAdded
        /// callback and checked by the DeviceName setter.
        /// </summary>
        private static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        /// <summary>
        /// The function names GetParam recognises; any other name leaves success false.
        /// </summary>
        private static ArrayList functionList = new ArrayList { "ReadPower", "ReadWavelength" };

        /// <summary>
        /// The listener, USB scanner and notifier are static, so one detection session serves every
        /// instance; ScanForData and ThisDevice belong to each instance and are set by Open.
        /// </summary>
        private static cFM2Listener FieldMax2Listener;
        private static _IFM2Listener ThisListener;
        private static cFM2ScanUSBForChange ScanUSBForChange;
        private cFM2ScanForData ScanForData;
        private _IFM2Device ThisDevice;
        private static cFM2Notify NotifyMe;
        private string deviceName = "";
        private double readPower;
        /// <summary>
        /// Milliseconds ReadPower waits for a MeasurementData callback; with 50 ms polling that is
        /// about four checks.
        /// </summary>
        private int meterTimeout = 200;
        /// <summary>
        /// Milliseconds the first constructor waits for a ProbeAdded callback; polled every 50 ms,
        /// so at most about 100 checks.
        /// </summary>
        private int detectionTimeout = 5000;
        /// <summary>
        /// Set by DataArrived when the notifier raises DataIsHere; ReadPower clears it before each
        /// wait.
        /// </summary>
        private bool receivedMeasurement;
        /// <summary>
        /// Static lock, so ReadPower calls from all instances run one at a time, since they share
        /// the one notifier and its DataIsHere event.
        /// </summary>
        private static readonly Object readOnlyObject = new Object();

        ///
        /// <summary>
        /// Constructor, Assigns device type as a FieldMaxII Powermeter
        /// </summary>
        ///
        public FieldMaxIIDevice()
        {
            TypeOfDevice = DeviceType.FieldMaxIIPowerMeter;
            // Hands the static dictionary to the base class; the dictionary itself is filled later
            // by cFM2Notify callbacks.
            base.DeviceList = FieldMaxIIDevice.deviceList;

            // Later instances do no detection: they report connected only if the shared notifier
            // exists and has already seen a probe.
            if (detectionDone)
            {
                if (NotifyMe != null)
                {
                    if (NotifyMe.aDeviceWasFound)
                    {
                        Connected = true;
                    }
                    else
                    {
                        Connected = false;
                    }
                }
                else
                    Connected = false;
            }
            else
            {
                DateTime starting = DateTime.Now;
                try
                {
                    // The listener, USB scanner and data scanner are created from their COM class
                    // IDs; a COMException is caught and its message is not reported, so the
                    // statics stay null and Open later returns with IsOpen false.
                    FieldMax2Listener = (cFM2Listener)Activator.CreateInstance(Type.GetTypeFromCLSID(new System.Guid("BFD85FB2-3589-4287-B5AD-D5A517F4084A")));
                    ThisListener = (_IFM2Listener)FieldMax2Listener;
                    ScanUSBForChange = (cFM2ScanUSBForChange)Activator.CreateInstance(Type.GetTypeFromCLSID(new System.Guid("65D8524D-9DAB-41EE-A323-4A3086F246E3")));
                    this.ScanForData = (cFM2ScanForData)Activator.CreateInstance(Type.GetTypeFromCLSID(new System.Guid("A7A17FB7-0372-4AA3-966D-ACEFBF7266EF")));
                }
                catch (COMException comException)
                {
                    string strException = comException.Message;
                }

                // The notifier is attached as the listener's DeviceEvents before CheckTimer runs,
                // so ProbeAdded and device-status callbacks have a receiver from the start.
                if (FieldMax2Listener != null)
                {
                    NotifyMe = new cFM2Notify();

                    //// Create the listener interface (Hook Our Listener into the FieldMaxII listener)
                    FieldMax2Listener.DeviceEvents = NotifyMe;
                    try
                    {
                        // CheckTimer starts the USB change scan with the listener; on failure the
                        // timer is stopped and the COM objects are dropped, but NotifyMe stays
                        // set.
                        ScanUSBForChange.CheckTimer(ref ThisListener);
                    }
                    catch (COMException comException)
                    {
                        string strException = comException.Message;
                        ScanUSBForChange.StopTimer();
                        FieldMax2Listener = null;
                        ScanUSBForChange = null;
                        ScanForData = null;
                    }
                }

                // Polls every 50 ms until a probe callback sets aDeviceWasFound or
                // detectionTimeout passes; with no meter attached the constructor blocks for about
                // 5000 ms. The loop is skipped when NotifyMe was never created.
                while (NotifyMe != null && !NotifyMe.aDeviceWasFound)
                {
                    if ((DateTime.Now - starting).TotalMilliseconds >= detectionTimeout)
                        break;

                    Thread.Sleep(50);
                }

                if (NotifyMe != null && NotifyMe.aDeviceWasFound)
                {
                    Connected = true;
                }
                else
                {
                    Connected = false;
                }

                // Marked done even when nothing was found, so detection runs only once per
                // process; IsOpen stays false until Open succeeds.
                detectionDone = true;
                IsOpen = false;

            }
        }

        ///
        /// <summary>
        /// Returns a dictionary containing list of FieldMax devices found by the FieldMaxII communications driver
        /// </summary>
        ///
        public static Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }

        ///
        /// <summary>
        /// Return supported function list
        /// </summary>
        ///
        public static ArrayList FunctionList
        {
            get { return functionList; }
        }

        ///
        /// <summary>
        /// Set/get Device ID by serial number
        /// </summary>
        ///
        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                // DeviceList here resolves to this class's static dictionary, so a serial is
                // accepted only after a ProbeAdded callback recorded it. An unknown serial sets
                // DeviceInstance to 0 and Connected to false but leaves the previous deviceName in
                // place.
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

        ///
        /// <summary>
        /// Retreives the devices located by the FieldMaxII communication driver
        /// </summary>
        ///
        public static void GetDevices()
        {

        }

        ///
        /// <summary>
        /// Opens the FieldMaxII Power Meter for reading
        /// </summary>
        ///
        public override void Open()
        {
            // Open needs the shared listener and notifier from detection; without them the device
            // stays closed.
            if ((FieldMax2Listener == null) || (NotifyMe == null))
            {
                IsOpen = false;
                return;
            }

            // Any previous data scanner is stopped and a fresh one is created from its class ID,
            // so each Open starts from a new scanner instance.
            if (ScanForData != null)
                ScanForData.StopTimer();
            ScanForData = (cFM2ScanForData)Activator.CreateInstance(Type.GetTypeFromCLSID(new System.Guid("A7A17FB7-0372-4AA3-966D-ACEFBF7266EF")));

            try
            {
                // The scan runs over the device list that NotifyDeviceStatus stored in the
                // notifier. A COMException stops the scanner and drops the listener, so every
                // later Open returns early, and the device stays closed.
                this.ScanForData.CheckTimer(ref NotifyMe.m_DeviceList);
            }
            catch (COMException comException)
            {
                string strException = comException.Message;
                ScanForData.StopTimer();
                FieldMax2Listener = null;
                ScanForData = null;
                IsOpen = false;
                return;
            }

            // selectedDevice is set by the notifier on ProbeAdded; if no probe was seen it is
            // null, the batch is not restarted and IsOpen ends false.
            ThisDevice = NotifyMe.selectedDevice;
            if (ThisDevice != null)
                ThisDevice.RestartBatch();

            IsOpen = (ThisDevice != null);
        }

        ///
        /// <summary>
        /// Closes the Fieldmax II communications driver
        /// </summary>
        ///
        public override void Close()
        {
            // Only the data scanner is stopped; the shared listener, USB scanner and notifier
            // remain for other instances and for a later Open.
            if (ScanForData != null)
                ScanForData.StopTimer();
            IsOpen = false;
        }

        /// <summary>
        /// This function returns the integer parameter of the interface function call in the param argument
        /// </summary>
        ///
        /// <param name="function">ReadPower - reads the power in W </param>
        /// <param name="param">reads a 32-bit integer from the device command</param>
        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            float ftemp = Single.NaN;

            // For an unknown function name param stays 0 and success stays false; LastReply is
            // stamped only for the two known names.
            param = 0;
            LastQuery = DateTime.Now;

            switch (function)
            {
                case "ReadPower":
                    success = this.ReadPower(out ftemp);
                    // The float is truncated toward zero, so the fraction is lost: 0.87 becomes 0
                    // and 532.9 becomes 532.
                    param = (int)ftemp;
                    LastReply = DateTime.Now;
                    break;
                case "ReadWavelength":
                    success = this.ReadWavelength(out ftemp);
                    param = (int)ftemp;
                    LastReply = DateTime.Now;
                    break;
                default:
                    break;
            }
            return success;
        }

        /// <summary>
        /// This function returns the float parameter of the interface function call in the param argument
        /// </summary>
        ///
        /// <param name="function">ReadPower - reads the power in W </param>
        /// <param name="param">reads a 32-bit float from the device command</param>
        public override bool GetParam(string function, out float param)
        {
            bool success = false;
            // Unlike the int overload, an unknown function name leaves param as NaN rather than 0.
            param = Single.NaN;
            LastQuery = DateTime.Now;

            switch (function)
            {
                case "ReadPower":
                    success = this.ReadPower(out param);
                    LastReply = DateTime.Now;
                    break;
                case "ReadWavelength":
                    success = this.ReadWavelength(out param);
                    LastReply = DateTime.Now;
                    break;
                default:
                    break;
            }
            return success;
        }

        /// <summary>
        /// This function defines the string parameter of the control call in the param argument
        /// </summary>
        ///
        /// <param name="function">ReadPower - reads the power in W</param>
        /// <param name="param">reads the power of of the FieldMax power meter in W</param>
        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            float power = Single.NaN;
            param = "";
            LastQuery = DateTime.Now;

            switch (function)
            {
                case "ReadPower":
                    success = this.ReadPower(out power);
                    // ToString uses the current culture, so the decimal separator depends on
                    // machine settings; an unknown name returns an empty string.
                    param = power.ToString();
                    LastReply = DateTime.Now;
                    break;
                case "ReadWavelength":
                    success = this.ReadWavelength(out power);
                    param = power.ToString();
                    LastReply = DateTime.Now;
                    break;
                default:
                    break;
            }
            return success;
        }

        //************************************************************************//
        //*This function returns the power of the FieldMax power meter in W******//
        //of the interface function call in the param argument********************//
        private bool ReadPower(out float power)
        {
            // The whole read is held under the shared static lock, so concurrent reads each wait
            // their turn, for up to meterTimeout apiece.
            lock (readOnlyObject)
            {
                // Reading requires a successful Open; otherwise power is 0 and the method returns
                // false.
                if ((IsOpen) && (ThisDevice != null))
                {
                    LastQuery = DateTime.Now;
                    this.receivedMeasurement = false;
                    DateTime starting = DateTime.Now;
                    // The handler is attached only for the length of this wait, so DataArrived
                    // sets receivedMeasurement only for callbacks that arrive during this read;
                    // the value is taken afterwards from ThisDevice.LastData.
                    NotifyMe.DataIsHere += new cFM2Notify.DataArrivedEvent(DataArrived);

                    while (!this.receivedMeasurement)
                    {
                        if ((DateTime.Now - starting).TotalMilliseconds >= meterTimeout)
                            break;
                        Thread.Sleep(50);
                    }

                    // Removing a new delegate for the same method and target detaches the one
                    // added above, because delegate removal matches on target and method.
                    NotifyMe.DataIsHere -= new cFM2Notify.DataArrivedEvent(DataArrived);
                    // LastData is a double narrowed to float for the out parameter.
                    power = (float)ThisDevice.LastData;
                    return true;
                }

                power = 0;
                return false;
            }
        }

        //************************************************************************//
        //*This function interface function call in the param argument does NOTHING HERE*//
        private bool ReadPosition(out double x, out double y)
        {
            x = y = 0;
            return true;
        }

        //************************************************************************//
        //*This function reads the Wavelength of the attenuator control call in the param argument****//
        private bool ReadWavelength(out float Nm)
        {
            // Only IsOpen is checked before reading from the device object that Open selected;
            // when closed, Nm stays 0 and the method returns false.
            Nm = 0;
            if (IsOpen)
            {
                Nm = this.ThisDevice.Wavelength;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The event argument is ignored; this only records that a measurement arrived, and
        /// ReadPower reads the value itself.
        /// </summary>
        private void DataArrived(double lastData)
        {
            this.receivedMeasurement = true;
        }


        #region cFM2Notify
        ///*********************************************************************//
        /// <summary>
        /// FMII Notification Function
        /// </summary>
        private class cFM2Notify : IFM2DeviceEvents, _IFM2DeviceEvents
        {
            /// <summary>
            /// Raised from NotifyData for MeasurementData callbacks; ReadPower subscribes only
            /// while it waits.
            /// </summary>
            public delegate void DataArrivedEvent(double data);
            public event DataArrivedEvent DataIsHere;

            /// <summary>
            /// The following variables are declared as members of the FMII Notification Class because
            /// it implements the callback data interface too; the event data arrives in CallbackData
            /// </summary>
            private string m_CallbackEvent;
            private string m_CallbackMessage;
            private int m_DeviceIndex;
            private string m_SerialNumber;
            private int m_ZeroDeviceTimeoutCounter;

            /// <summary>
            /// The following variables are neither passed as arguments from FMIICOM server nor
            /// the informations readily available by a FMII Notification object
            /// </summary>
            public cFM2Devices m_DeviceList;

            /// <summary>
            /// Set true on ProbeAdded, and nothing here resets it; the constructors and the
            /// MeasurementData branch both depend on it.
            /// </summary>
            public bool aDeviceWasFound = false;
            /// <summary>
            /// Used to pick selectedDevice out of m_DeviceList; it is not assigned in this class,
            /// so it keeps its default 0.
            /// </summary>
            public int selectedDeviceIndex;
            public _IFM2Device selectedDevice;

            public void DisplayErrorToClient()
            {
            }

            /// <summary>
            /// Notify Data method.  This method is used to notify us when a data event occurs
            /// </summary>
            public void NotifyData(IFM2DeviceEvents CallbackData)
            {
                // ProbeAdded reads m_DeviceList, which NotifyDeviceStatus stores, so that callback
                // must have come first.
                if (CallbackData.CallbackEvent == "ProbeAdded")
                {
                    String indexString;
                    indexString = selectedDeviceIndex.ToString();
                    // Item takes the index as a string passed by ref; with selectedDeviceIndex at
                    // 0 the key is "0".
                    selectedDevice = m_DeviceList.Item(ref indexString);

                    // Indexer assignment, so a serial reported twice just updates its index rather
                    // than throwing as Add would.
                    FieldMaxIIDevice.DeviceList[CallbackData.SerialNumber] = CallbackData.DeviceIndex;
                    this.aDeviceWasFound = true;
                }

                if (CallbackData.CallbackEvent == "MeasurementData")
                {
                    // Measurement callbacks that arrive before any probe is found, or while nobody
                    // is subscribed, are dropped; subscribers receive the selected device's
                    // LastData.
                    if (aDeviceWasFound && (DataIsHere != null))
                        DataIsHere(selectedDevice.LastData);
                }
            }

            ///*********************************************************************//
            /// <summary>
            /// Notify Data method.  This method is used to notify us when a add/remove event occurs
            /// </summary>
            public void NotifyDeviceStatus(IFM2DeviceEvents CallbackData, cFM2Devices DeviceList)
            {
                // Stores the list the server passes on add or remove; Open and the ProbeAdded
                // branch both read it.
                this.m_DeviceList = DeviceList;
            }

            ///*********************************************************************//
            public void DisplayZeroDeviceProgressToClient()
            {
            }

            ///*************** Internal property procedures for the Module Level Variables ***********

            public string CallbackEvent
            {
                get { return this.m_CallbackEvent; }
                set { this.m_CallbackEvent = value; }
            }

            public string CallbackMessage
            {
                get { return this.m_CallbackMessage; }
                set { this.m_CallbackMessage = value ; }
            }

            public short DeviceIndex
            {
                // Stored as an int but exposed as a short; the cast keeps only the low 16 bits.
                get { return (short)this.m_DeviceIndex; }
                set { this.m_DeviceIndex = value; }
            }

            public string SerialNumber
            {
                get { return this.m_SerialNumber; }
                set { this.m_SerialNumber = value; }
            }

            public short ZeroDeviceTimeoutCounter
            {
                set { this.m_ZeroDeviceTimeoutCounter = value; }
            }
        }
        #endregion
    }
#endregion
}
