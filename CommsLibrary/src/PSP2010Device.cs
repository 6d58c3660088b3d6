/*
 * Talks to a power supply over a serial port at 2400 baud, 8 data bits, no parity and one stop
 * bit, using ASCII text and CRLF line endings. The static GetDevices probes each listed COM port
 * except laserPortName by writing "F", and records the ports that answer correctly in two static
 * maps shared by all instances. Open builds a port for DeviceName from those maps, so discovery
 * must come first. The GetParam overloads then send "V" or "A" and return the parsed reading as an
 * int, float or string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace CommsLibrary
{
    public class PSP2010Device : Device
    {
        #region Private Members
        /// <summary>
        /// Maps a port name to its order among the ports that answered the probe, counting from 0.
        /// </summary>
        static private Dictionary<string, int> deviceList = new Dictionary<string, int>();
        private SerialPort thePort;
        static private ArrayList functionList = new ArrayList() { "ReadVoltage", "ReadCurrent" };
        /// <summary>
        /// Maps each answering port name to itself; Open takes the name of the port to open from
        /// here.
        /// </summary>
        static private Dictionary<string, string> ComPortList = new Dictionary<string, string>();
        /// <summary>
        /// A port whose name equals this value is skipped during probing.
        /// </summary>
        static public string laserPortName;
        private string deviceName = string.Empty;

        #endregion

        #region Properties

        static public Dictionary<string, int> DeviceList { get { return deviceList; } }
        static public ArrayList FunctionList { get { return functionList; } }

        public new string DeviceName
        {
            get 
            { 
                return deviceName; 
            }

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

        #endregion

        #region Methods

        public PSP2010Device(string comPtName)
        {
            TypeOfDevice = DeviceType.PSP2010PSU;
            // Writes the field directly, bypassing the setter's map check, so the name is kept
            // even before discovery and Connected stays false.
            deviceName = comPtName;
            base.DeviceList = deviceList;
        }

        /// <summary>
        /// Both maps are cleared first, so ports that no longer answer drop out on each rescan.
        /// </summary>
        static public void GetDevices()
        {
            List<ComPortInfo> comPortList = ComPortInfo.GetComPortsInfo();
            int count = 0;
            deviceList.Clear();
            ComPortList.Clear();

            bool ok;
            string repStr;
            SerialPort tempPort;
            foreach (ComPortInfo cpi in comPortList)
            {
                if (cpi.Name != laserPortName )
                    {
                    ok = true;
                    tempPort = new SerialPort(cpi.Name, 
                        2400,
                        Parity.None,
                        8,
                        StopBits.One
                        );

                    // Reads wait at most 200 ms and writes 10 ms before timing out.
                    tempPort.ReadTimeout = 200;
                    tempPort.Encoding = Encoding.ASCII;
                    tempPort.WriteTimeout = 10;
                    tempPort.Handshake = Handshake.None;
                    tempPort.DtrEnable = true;
                    tempPort.NewLine = "\r\n";

                    repStr = string.Empty;

                    try
                    {
                        tempPort.Open();
                        tempPort.WriteLine("F");

                        // WriteLine sends "F" plus CRLF. After a fixed 200 ms, ReadExisting takes
                        // whatever has arrived, so a slower reply is not seen.
                        Thread.Sleep(200);
                        repStr = tempPort.ReadExisting();
                    }
                    catch
                    {
                        // Any failure while opening, writing or reading, such as a port already in
                        // use, excludes the port.
                        ok = false;
                    }
                    finally
                    {
                        if (ok)
                        {
                            // A port counts only if its reply is exactly 10 characters long, line
                            // ending included, and starts with 'F'.
                            if (repStr.Length == 10 && repStr[0] == 'F')
                            {
                                deviceList.Add(tempPort.PortName, count++);
                                ComPortList.Add(cpi.Name, cpi.Name);
                            }
                        }
                        // Runs in the finally block, so each probed port is closed whether or not
                        // it answered.
                        tempPort.Close();
                    }
                }
            }
        }

        public override void Open()
        {
            // Needs the name in the map filled by GetDevices; otherwise only IsOpen is cleared and
            // Connected is untouched.
            if (DeviceList.ContainsKey(DeviceName))
            {
                // The port of an earlier Open is released before it is replaced.
                Close();
                thePort = new SerialPort(
                    ComPortList[DeviceName],
                        2400,
                        Parity.None,
                        8,
                        StopBits.One
                        );

                thePort.ReadTimeout = 200;
                thePort.Encoding = Encoding.ASCII;
                thePort.WriteTimeout = 10;
                thePort.Handshake = Handshake.None;
                thePort.DtrEnable = true;
                thePort.NewLine = "\r\n";

                if (!thePort.IsOpen)
                {
                    thePort.PortName = ComPortList[DeviceName];
                    // An exception from opening the port is not caught here and reaches the
                    // caller.
                    thePort.Open();
                    IsOpen = thePort.IsOpen;
                }
            }
            else
            {
                IsOpen = false;
            }
        }

        public override void Close()
        {
            if (thePort != null)
            {
                thePort.Close();
                // IsOpen is read back from the port rather than set to false; Connected is left
                // alone.
                this.IsOpen = thePort.IsOpen;
            }
        }

        /// <summary>
        /// The float reading is truncated toward zero, so 12.7 gives 12. "ReadVoltage" is tested
        /// first, so a query containing both names reads voltage. An unrecognised query returns
        /// false with 0. LastReply is stamped after a read even when the read failed.
        /// </summary>
        public override bool GetParam(string function, out int param)
        {
            bool ok = false;
            float fParam = float.NaN;
            param = 0;

            LastQuery = DateTime.Now;

            if (function.Contains("ReadVoltage"))
            {
                ok = ReadVoltage(out fParam);
                param = ((int)fParam);
                LastReply = DateTime.Now;
            }

            else if (function.Contains("ReadCurrent"))
            {
                ok = ReadCurrent(out fParam);
                param = ((int)fParam);
                LastReply = DateTime.Now;
            }

            return ok;
        }

        /// <summary>
        /// After a failed read param is 0, because the helpers assign 0 on failure; only an
        /// unrecognised query leaves it NaN.
        /// </summary>
        public override bool GetParam(string function, out float param)
        {
            bool ok = false;
            param = float.NaN;

            LastQuery = DateTime.Now;
            if (function.Contains("ReadVoltage"))
            {
                ok = ReadVoltage(out param);
                LastReply = DateTime.Now;
            }

            else if (function.Contains("ReadCurrent"))
            {
                ok = ReadCurrent(out param);
                LastReply = DateTime.Now;
            }

            return ok;
        }

        public override bool GetParam(string function, out string param)
        {
            bool ok = false;
            float fParam = float.NaN;
            param = "";

            LastQuery = DateTime.Now;

            if (function.Contains("ReadVoltage"))
            {
                ok = ReadVoltage(out fParam);
                // float.ToString uses the current culture, so the decimal separator may differ
                // from the invariant one used when parsing.
                param = fParam.ToString();
                LastReply = DateTime.Now;
            }

            else if (function.Contains("ReadCurrent"))
            {
                ok = ReadCurrent(out fParam);
                param = fParam.ToString();
                LastReply = DateTime.Now;
            }

            return ok;
        }

        /// <summary>
        /// Sends the text as one CRLF-terminated line. Any exception, including the one from a port
        /// that was never opened, gives false; IsOpen is not checked.
        /// </summary>
        public override bool SendCommand(string command)
        {
            bool ok = true;
            try
            {
                thePort.WriteLine(command);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Writes "V", waits 10 ms, then ReadLine blocks for up to the 200 ms read timeout waiting
        /// for a CRLF-terminated line. A timeout leaves the reply empty, which fails to parse and
        /// returns false. The write is outside the try, so a write failure throws to the caller.
        /// Returns false with 0 when the port is not open.
        /// </summary>
        private bool ReadVoltage(out float voltage)
        {
            string ret = string.Empty;
            float v = 0;
            if (IsOpen)
            {
                LastQuery = DateTime.Now;

                thePort.WriteLine("V");
                Thread.Sleep(10);

                try
                {
                    ret = thePort.ReadLine();
                }
                catch
                {
                    // Do nothing
                }

                // Lines longer than two characters lose their first and last characters: "a12.5b"
                // becomes "12.5", which parses to 12.5 with the invariant culture. Shorter lines
                // are parsed as they are.
                if (ret.Length > 2)
                {
                    ret = ret.Remove(0, 1);
                    ret = ret.Remove(ret.Length - 1, 1);
                }

                if (float.TryParse(ret, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out v))
                {
                    voltage = v;
                }
                else
                {
                    voltage = 0;
                    return false;
                }
            }
            else
            {
                voltage = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same exchange as ReadVoltage, using the command "A".
        /// </summary>
        private bool ReadCurrent(out float current)
        {
            string ret = string.Empty;
            float p = 0;

            if (IsOpen)
            {

                LastQuery = DateTime.Now;

                thePort.WriteLine("A");
                Thread.Sleep(10);

                try
                {
                    ret = thePort.ReadLine();
                }
                catch
                {
                    //Do Nothing
                }

                if (ret.Length > 2)
                {
                    ret = ret.Remove(0, 1);
                    ret = ret.Remove(ret.Length - 1, 1);
                }

                if (float.TryParse(ret, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out p))
                {
                    current = p;
                }
                else
                {
                    current = 0;
                    return false;
                }
            }
            else
            {
                current = 0;
                return false;
            }
            return true;
        }


        #endregion
    }

}
