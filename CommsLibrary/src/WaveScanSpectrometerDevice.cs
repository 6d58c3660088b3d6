using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Globalization;

namespace CommsLibrary
{
    /// <summary>
    /// Class for implementing the Wavescan USB spectrometer. This has support for returnining the peak wavelength and FWHM.
    /// Internally it communciates with Wavescan SofWA which is a third party program that has knowledge and support for the USB device.
    /// </summary>
    public class WaveScanSpectrometerDevice : Device
    {

        /// <summary>
        /// Static presence-check connection used only by GetDevices; it is separate from the
        /// per-instance clientSocket.
        /// </summary>
        private static TcpClient devicePresenceClientSocket = new TcpClient();

        private static StreamReader devicePresenceStreamReader;

        private static StreamWriter devicePresenceStreamWriter;

        private static NetworkStream devicePresenceNetworkStream;

        private StreamReader clientStreamReader;

        private StreamWriter clientStreamWriter;

        private NetworkStream clientNetworkStream;

        /// <summary>
        /// Defines a device list which is populated with valid devices using function GetDevices().
        /// In this case it will be the devices which conform to Horiba SpectraWin's internal communications required to connect to a Wavescan USB spectrometer.
        /// </summary>
        private static Dictionary<string, int> deviceList = new Dictionary<string, int>();

        /// <summary>
        /// List of functions which would be used with GetParam to cover events in the commands.
        /// </summary>
        private static ArrayList functionList = new ArrayList() { "PeakWavelength", "GetFWHM" };

        /// <summary>
        /// Returns a dictionary (collection) containing the devices which would be available for use
        /// </summary>
        static public Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }

        /// <summary>
        /// Returns a list of the functions implemented by this device. 
        /// </summary>
        static public ArrayList FunctionList
        {
            get { return functionList; }
        }

        private TcpClient clientSocket = new TcpClient();

        ///// <summary>
        ///// The reference of the name to have a relationship with the device list, connected to the property DeviceName
        ///// </summary>
        private string deviceName = "";

        /// <summary>
        /// Sets or gets the device name, and is used to identify a device in the device list.
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            set
            {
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
        /// Constructor for this object, taking as its input parameter the content of a string consisting of the speaker port for the Wavescan spectrometer. 
        /// This would be shown to the user prior to initialisation of this device
        /// To get a list of the valid values for this string parameter use the function GetDevices() *prior* to creation of the object using this constructor.
        /// GetDevices() takes no parameters.
        /// <remarks>In this case the visual identifier, which exists only in form of a list of parametes  therefore matches the back-end interface, and this parameter
        /// would be used as is as the serial port passed to the driver for enumeration.
        /// In this case the Wavescan software installer is what outputs speaker list, but the user of this class
        /// is guaranteed to see a list of valid USB devices which satisfies the criteria which would make this device implement 
        /// the functionality required (i.e., return the peak wavelength and FWHM)
        /// </remarks>
        /// </summary>
        /// <param name="deviceSN">Is the visual identifier given <b>prior</b> to initialisation, accessible by using the static method GetDevices()</param>
        public WaveScanSpectrometerDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.WaveScanSpectrometer;
            DeviceName = deviceSN;
            base.DeviceList = deviceList;

            // Set true whatever DeviceName found; Open later decides it from the connection to the
            // program.
            Connected = true;
        }

        /// <summary>
        /// Retrieves a list of devices visible to Wavescan spectrometer and that satisfies the criteria which would make this a valid device.
        /// This must solely be the wavescan USB device
        /// The list is accessible via the static property DeviceList, which is a dictionary containing the visual identifier, and back-end interface name of the device.
        /// </summary>
        public static void GetDevices()
        {
            string deviceType = string.Empty; // Is the device of the right type?
            string serialNumber; // Retrieve the serial
            deviceList.Clear();

            try
            {
                devicePresenceClientSocket = new TcpClient();
                // The local program must be running and listening on loopback port 51123, or
                // deviceType stays empty and no device is listed.
                devicePresenceClientSocket.Connect("127.0.0.1", 51123);
                devicePresenceNetworkStream = devicePresenceClientSocket.GetStream();
                // Short pause after connecting before the first query is sent.
                System.Threading.Thread.Sleep(200);
                devicePresenceClientSocket.ReceiveTimeout = 1000;
                devicePresenceStreamReader = new StreamReader(devicePresenceNetworkStream);
                devicePresenceStreamWriter = new StreamWriter(devicePresenceNetworkStream);
                devicePresenceStreamWriter.WriteLine("system:device?");
                devicePresenceStreamWriter.Flush();
                deviceType = devicePresenceStreamReader.ReadLine() ?? string.Empty;
            }
            catch (Exception)
            {
                // If we get a exception whilst sending query, Wavescan does not contain a connection. If this is the case, we can not get the names
            }

            // Any type reply containing "WAVESCAN USB", in any case, counts as a match.
            if (deviceType.ToUpper().Contains("WAVESCAN USB"))
            {
                try
                {
                    devicePresenceStreamWriter.WriteLine("system:snumber?");
                    devicePresenceStreamWriter.Flush();
                    serialNumber = devicePresenceStreamReader.ReadLine() ?? "";
                }
                catch
                {
                    // If the serial query fails, the device is still listed under an empty name.
                    serialNumber = "";
                }
                // Sent before the socket is closed; a program that has already gone needs none.
                devicePresenceStreamWriter.WriteLine("exit");
                try
                {
                    devicePresenceStreamWriter.Flush();
                }
                catch
                {
                }
                // At most one spectrometer is listed, at index 0.
                deviceList.Add(serialNumber, 0);
            }
            devicePresenceClientSocket.Close();
        }

        /// <summary>
        /// Opens a connection via tcpsocket to the Wavescan application for communications
        /// </summary>
        public override void Open()
        {
            string deviceType = string.Empty;

            try
            {
                clientSocket = new TcpClient();
                clientSocket.Connect("127.0.0.1", 51123);
                clientNetworkStream = clientSocket.GetStream();
                System.Threading.Thread.Sleep(200);
                clientSocket.ReceiveTimeout = 5000;
                clientStreamReader = new StreamReader(clientNetworkStream);
                clientStreamWriter = new StreamWriter(clientNetworkStream);
                clientStreamWriter.WriteLine("system:device?");
                clientStreamWriter.Flush();
                deviceType = clientStreamReader.ReadLine() ?? string.Empty;
            }
            catch
            {

                Connected = false;
                IsOpen = false;
                this.clientSocket.Close();
                // appears to give a timeout exception on insertiong of an exception into the method
                return;
            }

            // Reached only when the connection in the try block worked; IsOpen below is the flag
            // that reflects the device check.
            Connected = true;
            if (deviceType.ToUpper().Contains("WAVESCAN USB"))
            {

                    // Queries are allowed only after the program reports a Wavescan USB device.
                    IsOpen = true;

            }
            else
            {

                IsOpen = false;
            }
        }

        /// <summary>
        /// Closes the communications link to the Wavescan application
        /// </summary>
        public override void Close()
        {
            clientSocket.Close();
            IsOpen = false;

        }

        /// <summary>
        /// Gets the float parameter
        /// </summary>
        /// <param name="function">At the time of development there are no functions which return a float value.
        /// It may be that for future applications that this device may want to return values related to peak amplitude etc
        /// </param>
        /// <param name="param">Param. Output parameter containing the value read from the device.</param>
        /// <returns>True if the reply from the device was received, false otherwise.</returns>
        public override bool GetParam(string function, out float param)
        {
            bool returnValue = false;
            param = float.NaN;

            LastQuery = System.DateTime.Now;
            if (function.Contains("PeakWavelength")) // alternatively accessing the spectrum:
            {

                returnValue = ReadPeakWavelength(out param);
                LastReply = DateTime.Now;
            }

            // Both tests run in turn; a name containing both keywords returns the FWHM value and
            // result.
            if (function.Contains("GetFWHM"))
            {
                returnValue = ReadFWHM(out param);
                LastReply = DateTime.Now;
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the integer parameter
        /// </summary>
        /// <param name="function">At the time of development there are no functions which return an integer value.
        /// It may be that for future applications that this device may want to return values related to peak amplitude etc
        /// </param>
        /// <param name="param">Param. Output parameter containing the value read from the device.</param>
        /// <returns>True if the reply from the device was received, false otherwise.</returns>
        public override bool GetParam(string function, out int param)
        {
            bool returnValue = false;
            float tmpParam = float.NaN;

            param = 0;

            LastQuery = System.DateTime.Now;
            if (function.Contains("PeakWavelength")) // alternatively accessing the spectrum:
            {

                returnValue = ReadPeakWavelength(out tmpParam);
                // Truncated toward zero, so a peak of 632.8 nm is returned as 632.
                param = (int)tmpParam;
                LastReply = DateTime.Now;
            }

            if (function.Contains("GetFWHM"))
            {
                returnValue = ReadFWHM(out tmpParam);
                param = (int)tmpParam;
                LastReply = DateTime.Now;
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the string parameter
        /// </summary>
        /// <param name="function">At the time of development there are no functions which return an string value.
        /// As these particular operations return floats it would be useful to return the float as a string. If this were done a single comparision operation would suffice. 
        /// </param>
        /// <param name="param">Param. Output parameter containing the value read from the device.</param>
        /// <returns>True if the reply from the device was received, false otherwise.</returns>
        public override bool GetParam(string function, out string param)
        {
            bool returnValue = false;
            float tmpParam = float.NaN;

            param = "";

            LastQuery = System.DateTime.Now;
            if (function.Contains("PeakWavelength")) // alternatively accessing the spectrum:
            {

                returnValue = ReadPeakWavelength(out tmpParam);
                param = tmpParam.ToString();
                LastReply = DateTime.Now;
            }

            if (function.Contains("GetFWHM"))
            {
                returnValue = ReadFWHM(out tmpParam);
                param = tmpParam.ToString();
                LastReply = DateTime.Now;
            }
            return returnValue;
        }

        /// <summary>
        /// Tells the Wavescan spectrometer to perform a peak wavelength query
        /// </summary>
        /// <param name="peak">Gets a floating point value indicating the peak wavelength obtained in the spectrum, in units of nanometers</param>
        /// <returns>True if the query was successful, false if there was a failure of communications</returns>
        private bool ReadPeakWavelength(out float peak)
        {
            string value = string.Empty;
            float result = 0.0f;

            if (IsOpen)
            {
                LastQuery = DateTime.Now;
                try
                {
                    clientStreamWriter.WriteLine("spectrum:peak?");
                    clientStreamWriter.Flush();
                    value = clientStreamReader.ReadLine();

                }
                catch
                {
                    // Appears we have some kind of mishap, therefore check if still connected to wavescan. If not close
                    // Reduces risk of already used error if re-opening the device with wavescan later.

                    peak = 0;
                    string s = string.Empty;
                    try
                    {
                        // On a failed query the link is probed once; if the reply no longer names
                        // the device, Close sets IsOpen false and later reads fail at once.
                        clientStreamWriter.WriteLine("system:device?");
                        clientStreamWriter.Flush();
                        s = clientStreamReader.ReadLine();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        // s stays empty when the probe itself fails, which also leads to Close.
                        if (!s.ToUpper().Contains("WAVESCAN USB"))
                        {
                            // device communication no longer estabilshed
                            this.Close();
                        }
                    }
                    return false;
                }



                // A reply that does not parse returns false with 0 and leaves the connection open.
                if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out result))
                {
                    peak = result;
                }
                else
                {
                    peak = 0;
                    return false;
                }
            }
            else
            {
                peak = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tells the Wavescan spectrometer to perform a query to calculate peak FWHM
        /// </summary>
        /// <param name="fwhm">Gets a floating point value indicating the peak FWHM obtained in the spectrum, in units of nanometers</param>
        /// <returns>True if the query was successful, false if there was a failure of communications</returns>
        private bool ReadFWHM(out float fwhm)
        {
            string value = string.Empty;
            float result = 0.0f;

            if (IsOpen)
            {
                LastQuery = DateTime.Now;
                try
                {
                    clientStreamWriter.WriteLine("spectrum:FWHM?");
                    clientStreamWriter.Flush();
                    value = clientStreamReader.ReadLine();

                }
                catch
                {
                    // Appears we have some kind of mishap, therefore check if still connected to wavescan. If not close
                    // Reduces risk of already used error if re-opening the device with wavescan later.

                    fwhm = 0;
                    string s = string.Empty;
                    try
                    {
                        // Same probe as in ReadPeakWavelength: a failed query closes the link
                        // unless the program still reports the device.
                        clientStreamWriter.WriteLine("system:device?");
                        clientStreamWriter.Flush();
                        s = clientStreamReader.ReadLine();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if (!s.ToUpper().Contains("WAVESCAN USB"))
                        {
                            // device communication no longer estabilshed
                            this.Close();
                        }
                    }
                    return false;
                }

                if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out result))
                {
                    fwhm = result;
                }
                else
                {
                    fwhm = 0;
                    return false;
                }
            }
            else
            {
                fwhm = 0;
                return false;
            }
            return true;
        }
    }
}
