/*
 * Finds power meters on serial ports and reads power and wavelength from them as a Device.
 * GetDevices checks each port from ComPortInfo whose description holds the sensor text, queries it
 * with "dt?" and then "sn?". It stores each serial number in the shared deviceList with a running
 * index, and in ComPortList with its SerialPort. An instance is built with a serial number, and
 * Open takes the matching SerialPort from ComPortList and repeats the type check. The GetParam
 * forms map "ReadPower" and "ReadWavelength" to text queries whose replies are parsed as
 * invariant-culture floats. GetDevices has to run first; otherwise the serial number is unknown,
 * and Open leaves the device closed.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.IO.Ports;
using System.Globalization;

namespace CommsLibrary
{
    public class PowerMaxDevice : Device
    {
        static private Dictionary<string, int> deviceList = new Dictionary<string, int>();
        static private ArrayList functionList = new ArrayList { "ReadPower", "ReadWavelength" };
        /// <summary>
        /// Serial number to the SerialPort that answered it; instances built with the same serial
        /// number share one port object.
        /// </summary>
        static Dictionary<string, SerialPort> ComPortList = new Dictionary<string, SerialPort>();
        private string deviceName = "";
        /// <summary>
        /// Read timeout in milliseconds for every meter query, so an unanswered query fails after
        /// 0.2 s.
        /// </summary>
        private const int meterTimeout = 200;
        private SerialPort thePort;
        private static readonly object readOnlyObject = new object();

        public static Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }

        public static ArrayList FunctionList
        {
            get { return functionList; }
        }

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
                    DeviceInstance = 0;
                    Connected = false;
                }
            }
        }

        /// <summary>
        /// Connected becomes true only if GetDevices already listed deviceSN.
        /// </summary>
        public PowerMaxDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.PowerMaxPowerMeter;
            this.DeviceName = deviceSN;
            base.DeviceList = deviceList;
        }

        #region comm methods
        public static void GetDevices()
        {
            List<ComPortInfo> comPortInfoList = ComPortInfo.GetComPortsInfo();
            // Reset to true at each matching port, so a failure on one port does not affect the
            // next.
            bool devicePresent = true;
            int count = 0;

            deviceList.Clear();
            ComPortList.Clear();

            foreach (ComPortInfo port in comPortInfoList)
            {
                if (port.Description.Contains("Coherent PowerMax USB Sensor"))
                {
                    devicePresent = true;

                    // 9600 baud, no parity, 8 data bits and one stop bit; replies end with a
                    // carriage return.
                    SerialPort serialPort = new SerialPort(port.Name, 9600, Parity.None, 8, StopBits.One);
                    serialPort.ReadTimeout = meterTimeout; // timeout
                    serialPort.NewLine = "\r";
                    string st = string.Empty;
                    try
                    {
                        serialPort.Open();
                        serialPort.WriteLine("dt?"); //  device type in HEX 
                        st = serialPort.ReadLine();
                    }
                    catch
                    {
                        devicePresent = false;
                    }
                    finally
                    {
                        // Runs in finally, so the port is closed on every path; only a port whose
                        // type reply holds the expected text is asked for its serial number.
                        if (devicePresent && st.Contains("PowerMax USB"))
                        {
                            // A port whose serial number does not come, or was seen already, is
                            // skipped.
                            try
                            {
                                serialPort.WriteLine("sn?"); // serial number 
                                st = serialPort.ReadLine();
                                // Indices count from 0 in discovery order and become the
                                // instance's DeviceInstance.
                                deviceList.Add(st, count++); // Serial No. as key
                                ComPortList.Add(st, serialPort);
                            }
                            catch
                            {
                            }
                        }
                        // Open later reopens this same SerialPort object, taken from ComPortList.
                        serialPort.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The port is reopened only if it is closed; the type query is sent either way, and a
        /// reply without the expected text closes the port and leaves IsOpen false.
        /// </summary>
        public override void Open()
        {
            if (PowerMaxDevice.DeviceList.ContainsKey(this.DeviceName))
            {
                string s = string.Empty;
                thePort = ComPortList[this.DeviceName];
                thePort.NewLine = "\r";
                thePort.ReadTimeout = meterTimeout; // timeout
                
                // A port that is already open is not opened again, but still gets the type query.
                try
                {
                    if (!thePort.IsOpen)
                        thePort.Open();
                    thePort.WriteLine("dt?"); //  device type in HEX 
                    s = thePort.ReadLine();
                }
                catch
                {
                    // s stays empty here, so the type check below fails and the port is closed.
                    this.IsOpen = false;
                }
                if (s.Contains("PowerMax USB"))
                {
                    this.IsOpen = thePort.IsOpen;
                }
                else
                {
                    // A port that does not answer as a PowerMax is closed again.
                    this.Close();
                    this.IsOpen = false;
                }
            }
            else
            {
                this.IsOpen = false;
            }
        }

        /// <summary>
        /// Any exception, including one raised because Open never assigned thePort, just leaves
        /// IsOpen false.
        /// </summary>
        public override void Close()
        {
            try
            {
                thePort.Close();
                this.IsOpen = thePort.IsOpen;
            }
            catch
            {
                this.IsOpen = false;
            }
        }

        /// <summary>
        /// Matches by substring, so any name containing "ReadPower" reads power. The float is
        /// truncated toward zero, so a reading of 0.85 gives 0.
        /// </summary>
        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            float value = float.NaN;
            param = 0;
            LastQuery = DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                success = ReadPower(out value);
                param = (int)value;
                LastReply = DateTime.Now;
            }
            else if (function.Contains("ReadWavelength"))
            {
                success = ReadWavelength(out value);
                param = (int)value;
                LastReply = DateTime.Now;
            }
            return (success);
        }

        /// <summary>
        /// param stays NaN only for an unrecognised name; a failed read sets it to 0.
        /// </summary>
        public override bool GetParam(string function, out float param)
        {
            bool success = false;
            param = float.NaN;
            LastQuery = DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                success = ReadPower(out param);
                LastReply = DateTime.Now;
            }
            else if (function.Contains("ReadWavelength"))
            {
                success = ReadWavelength(out param);
                LastReply = DateTime.Now;
            }
            return (success);
        }

        /// <summary>
        /// The value is formatted with the current culture, while replies are parsed with the
        /// invariant culture.
        /// </summary>
        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            float value = float.NaN;
            param = "";
            LastQuery = DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                success = ReadPower(out value);
                param = value.ToString();
                LastReply = DateTime.Now;
            }
            else if (function.Contains("ReadWavelength"))
            {
                success = ReadWavelength(out value);
                param = value.ToString();
                LastReply = DateTime.Now;
            }
            return (success);
        }
    
        /// <summary>
        /// Sends "pw?" and parses the line with any number style and the invariant culture, so
        /// "1.25E-3" gives 0.00125. If the exchange throws, a "dt?" query checks the meter, and the
        /// port is closed when the reply lacks the expected type text. On that path the reply
        /// parsed below is either the type reply or empty.
        /// </summary>
        private bool ReadPower(out float power)
        {
            string reply = string.Empty;
            float value = 0;
            if (IsOpen)
            {
                LastQuery = DateTime.Now;

                // The lock is static, so power and wavelength reads on all meters are serialised.
                lock (readOnlyObject)
                {
                    try
                    {
                        thePort.WriteLine("pw?"); // power in W , not dBm
                        reply = thePort.ReadLine();
                    }
                    catch
                    {
                        try // give it a second chance 
                        {
                            thePort.WriteLine("dt?"); //  device type in HEX to check the device 
                            reply = thePort.ReadLine();
                        }
                        catch
                        {
                            // Cannot read it 
                            reply = string.Empty;
                        }
                        finally
                        {
                            if (!(reply.Contains("PowerMax USB")))
                            {
                                this.Close();
                            }
                        }
                    }
                }
                // converting to float 
                if (float.TryParse(reply, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out value))
                {
                    power = value;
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

        private bool ReadPosition(out double x, out double y)
        {
            // Do nothing
            x = y = 0;
            return true;
        }

        /// <summary>
        /// Same pattern as ReadPower with the "wv?" query; the parsed value is returned as the
        /// wavelength.
        /// </summary>
        private bool ReadWavelength(out float Nm)
        {
            string reply = string.Empty;
            float value = 0;
            if (IsOpen)
            {
                LastQuery = DateTime.Now;

                lock (readOnlyObject)
                {
                    try
                    {
                        thePort.WriteLine("wv?"); // Wavelength in nm
                        reply = thePort.ReadLine();
                    }
                    catch
                    {
                        try   // give it a second chance 
                        {
                            thePort.WriteLine("dt?"); //  device type in HEX 
                            reply = thePort.ReadLine();
                        }
                        catch
                        {
                            // Cannot read it 
                            reply = string.Empty;
                        }
                        finally
                        {
                            if (!(reply.Contains("PowerMax USB")))
                            {
                                this.Close();
                            }
                        }
                    }
                }
                if (float.TryParse(reply, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out value))
                {
                    Nm = value;
                }
                else
                {
                    Nm = 0;
                    return false;
                }
            }
            else
            {
                Nm = 0;
                return false;
            }
            return true;
        }
        #endregion   
    }
}
