using System;
using System.Collections;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using NationalInstruments.VisaNS;
using System.Globalization;


namespace CommsLibrary
{

    /// <summary>
    /// Class for implementing the Thorlabs power meter PM100 with the USB power sensor attached.
    /// It was designed to do the job of the power meter on the optical profiler (VIBE) sometime in the future real time lab bench which will implement this device,
    /// but may be used in other applications
    /// </summary>
    public class ThorPM100USBDevice : Device
    {
        /// <summary>
        /// Matched as text within the second "::"-separated field of a VISA USB resource name.
        /// </summary>
        const string ThorLabsVendorID = "1313";

        // Defines a device list which is populated with valid devices using function GetDevices().
        // In this case it will be the PM100USB device with the power meter sensor attached. That is, there is a vendor ID.
        private static Dictionary<string, int> deviceList = new Dictionary<string, int>();

        /// <summary>
        /// List of functions which would be used with GetParam to cover events in the commands. Not fully implemented.
        /// </summary>
        private static ArrayList functionList = new ArrayList() { "ReadPower" };

        // VISA session to communicate with device with
        private MessageBasedSession deviceSession;

        /// <summary>
        /// Returns a dictionary (collection) containing the devices which would be available for use
        /// </summary>
        static public Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }

        ///// <summary>
        ///// The reference of the name to have a relationship with the device list, connected to the property DeviceName
        ///// </summary>
        private string deviceName = "";


        /// <summary>
        /// Returns a list of the functions implemented by this device. This is not enumerated or standard for this particular device.
        /// </summary>
        static public ArrayList FunctionList
        {
            get { return functionList; }
        }

        /// <summary>
        /// Sets or gets the device name, and is used to identify a device in the device list.
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                // An unknown name leaves deviceName unchanged and clears DeviceInstance and
                // Connected.
                if (DeviceList.ContainsKey(value))
                {
                    this.deviceName = value;
                    this.Connected = true;
                    this.DeviceInstance = DeviceList[value];
                }
                else
                {
                    this.DeviceInstance = 0;
                    this.Connected = false;
                }
            }
        }

        /// <summary>
        /// Constructor for this object, taking as its input parameter the content of a string consisting of a serial number  
        /// for the Thor PM100 USB device. This would be shown to the user prior to initialisation of this device.
        /// To get a list of the valid values for this string parameter use the function GetDevices() *prior* to creation of the object using this constructor.
        /// GetDevices() takes no parameters.
        /// </summary>
        /// <param name="deviceSN">Is the visual identifier given <b>prior</b> to initialisation, accessible by using the static method GetDevices()</param>
        public ThorPM100USBDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.ThorLabsPM100USB;
            // DeviceName accepts only keys already present in DeviceList, so GetDevices must have
            // been run first; Connected is set to false straight after regardless.
            DeviceName = deviceSN;
            // Points the base class at the shared static list, so every instance sees the result
            // of the latest GetDevices call.
            base.DeviceList = deviceList;
            Connected = false;
        }

        /// <summary>
        /// Retrieves a list of devices visible to the PC and that satisfies the criteria which would make this a valid device of this class.
        /// The list is accessible via the static property DeviceList, which is a dictionary containing the visual identifier, and back-end interface name of the device.
        /// </summary>
        public static void GetDevices()
        {
            // The USB serial number
            string[] subStrings;

            // The list is cleared first, so after a failed search it stays empty rather than
            // stale.
            deviceList.Clear();

            // This Visa function has a habit of causing the driver to blow up, if the driver has already been blown up.
            // this would leave the manager unusable. NI have a workaround for this. A try is a temporary and messy workaround which would be used here instead.
            // The ideal would be to call ResourceManager::Dispose(); before re-establishing the ResourceManager object.
            // The main problem is that under normal operation this is in fact not done. 

            string[] devices = null;

            try
            {
                // Any VISA failure is swallowed so that enumerating other device types can go on.
                devices = ResourceManager.GetLocalManager().FindResources(@"USB?*");
            }
            catch
            {
                // If this fails it should not prevent other devices from being enumerated.
            }
            if ((devices != null) && (devices.Length > 0))
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    // The two separators are the same, so ':' alone splits the name, and empty
                    // entries are dropped; fields 1 and 3 must both exist or the indexing below
                    // throws.
                    subStrings = devices[i].Split(new char[] { ':', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (subStrings[1].Contains(ThorLabsVendorID))
                    {
                        // Keyed by the fourth field (index 3), with the resource index as the
                        // value; the same key found twice makes Add throw.
                        deviceList.Add(subStrings[3], i);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a VISA session to communicate with the device. This session would be associated with DeviceName, which has come from the deviceList,
        /// by looking for the USB resource whose name contains it.
        /// </summary>
        public override void Open()
        {
            string[] instruments;

            try
            {
                instruments = ResourceManager.GetLocalManager().FindResources(@"USB?*");
            }
            catch
            {
                instruments = null;
                // ignore this
            }
            // Broken down to allow step through debugging
            if (instruments != null)
            {
                foreach (string s in instruments)
                {
                    // Substring match on the device name; the first resource that matches is
                    // opened and the search ends. An empty device name matches no resource.
                    if (DeviceName.Length > 0 && s.Contains(DeviceName))
                    {
                        try
                        {
                            deviceSession = (MessageBasedSession)ResourceManager.GetLocalManager().Open(s);
                        }
                        catch
                        {
                            Connected = false;
                            IsOpen = false;
                            return;
                        }
                        Connected = true;
                        IsOpen = true;
                        return;
                    }
                    else
                    {
                        // Each non-matching resource resets the flags, so if no resource matches
                        // the device ends up closed.
                        Connected = false;
                        IsOpen = false;
                    }
                }
            }
            else
            {
                Connected = false;
                IsOpen = false;
            }
        }

        /// <summary>
        /// Returns a device session (the comms port), back to the operating system, 
        /// to free up and make it available for other programs to use should they wish to do so.
        /// </summary>
        public override void Close()
        {
            if ((deviceSession != null) && (IsOpen))
            {
                deviceSession.Dispose();
                IsOpen = false;
            }
        }

        /// <summary>
        /// Reads an integer parameter from the chosen class and function.
        /// </summary>
        /// <param name="function">At the time of development there are no functions which return an integer value.
        /// It may be that for future applications that an input device may want to return this value in which case they
        /// can then have child functions implemented.
        /// </param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override bool GetParam(string function, out int param)
        {
            bool returnValue = false;
            float tmpParam = float.NaN;

            param = 0;

            LastQuery = System.DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                returnValue = ReadPower(out tmpParam);
                // The cast drops the fraction toward zero, so any reading below 1 W becomes 0.
                param = (int)tmpParam;
                LastReply = DateTime.Now;
            }

            return returnValue;
        }

        /// <summary>
        /// Reads a floating point parameter from the chosen class and function.
        /// </summary>
        /// <param name="function">At the time of development there are not functions which return an floating point value.
        /// It may be that for future applications that an input device may want to return this value in which case they include
        //// this functionality.
        /// </param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override bool GetParam(string function, out float param)
        {
            bool returnValue = false;
            param = float.NaN;

            LastQuery = System.DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                returnValue = ReadPower(out param);
                LastReply = DateTime.Now;
            }

            return returnValue;
        }

        /// <summary>
        /// Reads a string parameter from the chosen class and function.
        /// </summary>
        /// <param name="function">At the time of development there are not functions which return an string value.
        /// It may be that for future applications that an input device may want to return this value in which case they could do
        //// so.
        /// </param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override bool GetParam(string function, out string param)
        {
            bool returnValue = false;
            float tmpParam = float.NaN;

            param = "";

            LastQuery = System.DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                returnValue = ReadPower(out tmpParam);
                param = tmpParam.ToString();
                LastReply = DateTime.Now;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the reading from the power meter.
        /// </summary>
        /// <param name="power">A float containing the calibrated reading from the device in Watts</param>
        /// <returns>true if the query was successful false if there was a failure of some kind on the device and or the driver</returns>
        private bool ReadPower(out float power)
        {
            string value = string.Empty;
            float result = 0.0f;

            if (IsOpen)
            {
                LastQuery = DateTime.Now;
                try
                {
                    // The query sends its own "\n" terminator; any VISA failure is reported as
                    // false with power 0.
                    value = deviceSession.Query("READ?\n");
                }
                catch
                {
                    power = 0;
                    return false;
                }

                // Invariant culture, so a decimal point is read the same on every system locale.
                if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out result))
                {
                    power = result;
                }
                else
                {
                    power = 0;
                    return false;
                }
            }
            else
            {
                power = 0;
                return false;
            }
            return true;
        }


        /// <summary>
        ///  Replaces  "\n", and "\r" sequences with cr / lf
        /// This would seem uncessary, but the level 2 sof framework has lots of escape sequences ...
        /// </summary>
        /// <param name="s">Input string</param>
        /// <returns>Normally formatted string where line feeds are replaced with cr lf sequences</returns>
        private string ReplaceCommonEscapeSequences(string s)
        {
            // Turns literal backslash-n and backslash-r text into real LF and CR characters, for
            // example "A\\nB" becomes "A" LF "B".
            return s.Replace("\\n", "\n").Replace("\\r", "\r");
        }


        /// <summary>
        //  Replaces cr / lf sequences with "\n", and "\r" sequences, which may be more convenient if you are passing a SOF framework code 
        /// </summary>
        /// <param name="s">Input string</param>
        /// <returns>String where the cr, and lf strings are replaced (switched) for "\n, and "\r" strings</returns>
        private string InsertCommonEscapeSequences(string s)
        {
            // The reverse of ReplaceCommonEscapeSequences, turning real LF and CR into their
            // two-character escaped forms.
            return s.Replace("\n", "\\n").Replace("\r", "\\r");
        }


    }
}
