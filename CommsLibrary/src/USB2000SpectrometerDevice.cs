using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.Win32;
using OmniDriver;
using System.Management;

namespace CommsLibrary
{
    /// <summary>Abstraction to use a USB spectrometer from Ocean Optics</summary>
    public class USB2000SpectrometerDevice : Device
    {
        /// <summary>
        /// Function signatures for retrieving events from the SpectrometerUtility
        /// </summary>
        public delegate void UpdateReadings(double[] xPoints, double[] yPoints, String name, String peak, int peakIndex, int peakCount);

        /// <summary>
        /// Event called when a new SpectrometerDataAvailable
        /// </summary>
        public event UpdateReadings SpectrometerDataAvailable;

        /// <summary>
        /// Maps serial number to driver index. It is static, so all instances share it, and
        /// GetDevices fills it.
        /// </summary>
        static private Dictionary<string, int> deviceList = new Dictionary<string, int>();

        /// <summary>
        /// Returns dictionary list of spectrometers, [SerialNumber]
        /// </summary>
        static public Dictionary<string, int> DeviceList { get { return USB2000SpectrometerDevice.deviceList; } }

        /// <summary>
        /// Returns data class for PanelVisualization
        /// </summary>
        static public ArrayList FunctionList { get { return functionList; } }

        static private ArrayList functionList = new ArrayList() { "PeakWavelength", "PeakIndex", "PeakCount" };

        /// <summary>
        /// Populates the spectrometer device list with instances of spectrometers.
        /// </summary>
        static public void GetDevices()
        {
            int spectroCount = 0;
            // Cleared first, so if the wrapper cannot be created the list stays empty.
            deviceList.Clear();
            OmniDriver.NETWrapper wrapper = null;
            try
            {
                // Failures creating the wrapper are swallowed. The result is an empty device list,
                // not an exception.
                wrapper = new NETWrapper();
                wrapper.CreateWrapper();
            }
            catch { }
            if (wrapper != null)
                spectroCount = wrapper.openAllSpectrometers();

            if (spectroCount > 0)
            {
                for (int deviceInstance = 0; deviceInstance < spectroCount; deviceInstance++)
                {
                    String serialNumber = wrapper.getSerialNumber(deviceInstance);
                    // Dictionary.Add throws if two devices report the same serial number.
                    deviceList.Add(serialNumber, deviceInstance);
                }
            }
            // All spectrometers are closed again after enumeration. The indices are a snapshot,
            // and each instance reopens through Open.
            if (wrapper != null)
                wrapper.closeAllSpectrometers();
        }

        private string deviceName = "";
        /// <summary>
        /// Returns the current device name, which is the serial number of the spectrometer.
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                // An unknown serial number leaves deviceName unchanged, sets index 0 and marks the
                // device not connected. GetDevices must already have run.
                if (DeviceList.ContainsKey(value) == true)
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
        /// OmniDriver integration time controls
        /// </summary>
        public bool auto_integrate = true;

        /// <summary>
        /// Auto integration time if auto_integrate is true
        /// </summary>
        public int integrate_time = 80;

        /// <summary>
        /// OmniDriver boxcar control
        /// </summary>
        public int boxcar = 15;

        /// <summary>
        /// OmniDriver wrapper device.  Should be private, access spectrometer listing from GetDevices()
        /// </summary>
        public OmniDriver.NETWrapper wrapper;

        // Number of attached spectrometers
        private int numberOfSpectrometers;

        public float peakWavelength;
        public int peakIndex;
        public int peakCount;

        /// <summary>
        /// Creates a new USB2000SpectrometerDevice and sets it as the device by SerialNumber
        /// </summary>
        /// <param name="deviceSN"></param>
        public USB2000SpectrometerDevice(String deviceSN)
        {
            try
            {
                wrapper = new OmniDriver.NETWrapper();
                wrapper.CreateWrapper();
            }
            // If the wrapper has been locked open by another instance?
            catch (Exception)
            {
                wrapper = null;
                Connected = false;
            }

            TypeOfDevice = DeviceType.USB2000Spectrometer;


            // Looks up the serial number in the static list, so GetDevices must be called before
            // construction. An unknown serial number or a wrapper that could not be created leaves
            // the device not connected.
            this.DeviceName = deviceSN;

            Connected = Connected && wrapper != null;
        }
        /// <summary>
        /// Acquires a spectrum, adjusting the integration time if auto_integrate is set, and reports the peak.
        /// </summary>
        public void GetSpectrum()
        {
            int pixels = 0;
            double[] spectrum = null;
            double[] wl = null;
            // The target band for the peak count. The loop adjusts integration time until the
            // maximum falls inside it.
            double upper = 2500, lower = 500;
            string name = "";
            if (IsOpen == true)
            {
                try
                {
                    name = wrapper.getName(DeviceInstance);
                    wrapper.setExternalTriggerMode(DeviceInstance, 4);
                }
                catch (Exception)
                {
                    Close();
                    return;
                }
                // A USB4000 uses a higher band, from 10000 to 50000.
                if (name == "USB4000")
                {
                    upper = 50000;
                    lower = 10000;
                }
                bool satisfied = false;
                double max = 0;
                int maxIndex = 0;
                // Auto mode always restarts the search at 20 ms instead of the last value.
                if(auto_integrate)
                    integrate_time = 20;
                while (!satisfied)
                {
                    try
                    {
                        // integrate_time is multiplied by 1000 before it is passed, so 20 becomes
                        // 20000.
                        wrapper.setIntegrationTime(DeviceInstance, this.integrate_time * 1000);
                        wrapper.setBoxcarWidth(DeviceInstance, this.boxcar);

                        spectrum = wrapper.getSpectrum(DeviceInstance);
                        wl = wrapper.getWavelengths(DeviceInstance);

                    }
                    catch (Exception)
                    {
                        Close();
                        wl = null;
                        break;
                    }

                    pixels = spectrum.GetLength(0);
                    // Pixel 20 is treated as the dark level and subtracted from every pixel, which
                    // needs at least 21 pixels.
                    double dark = spectrum[20];
                    for (int ind = 0; ind < pixels; ind++)
                        spectrum[ind] -= dark;
                    max = 0;
                    double min = 1e6;
                    for (int ind = 0; ind < pixels; ind++)
                    {
                        if (spectrum[ind] > max)
                        {
                            maxIndex = ind;
                            max = spectrum[ind];
                        }
                        if (spectrum[ind] < min)
                            min = spectrum[ind];
                    }
                    // A spectrum whose minimum is below -4000 after dark subtraction is discarded:
                    // the search ends, and neither its peak nor the spectrum is reported.
                    if (min >= -4000)
                    {
                        peakIndex = maxIndex;
                        peakCount = (int)spectrum[maxIndex];
                        if (auto_integrate)
                        {
                            // Below the band, the time grows by 20 ms up to 80. Above it, the time
                            // shrinks by 1 ms down to 1. For example, a peak of 300 with a floor
                            // of 500 steps through 20, 40, 60 and 80, then stops at 80.
                            if (max > upper || max < lower)
                            {
                                if (max < lower)
                                {
                                    integrate_time += 20;
                                    if (integrate_time > 80)
                                    {
                                        integrate_time = 80;
                                        satisfied = true;
                                    }
                                }
                                if (max > upper)
                                {
                                    integrate_time--;
                                    if (integrate_time <= 1)
                                    {
                                        integrate_time = 1;
                                        satisfied = true;
                                    }
                                }
                            }
                            else
                            {
                                satisfied = true;
                            }
                        }
                        else
                        {
                            satisfied = true;
                        }
                    }
                    else
                    {
                        wl = null;
                        break;
                    }
                }

                // Scales the spectrum so the peak reads 800. A maximum of 0, with no pixel above
                // the dark level, leaves it unscaled.
                double mult = max > 0 ? 800 / max : 1;
                for (int pixelIndex = 0; pixelIndex < pixels; pixelIndex++)
                    spectrum[pixelIndex] = spectrum[pixelIndex] * mult;
                if (wl != null)
                    peakWavelength = (float)wl[maxIndex];
                if ((SpectrometerDataAvailable != null) && (wl != null) && (spectrum != null))
                    SpectrometerDataAvailable(wl, spectrum, "Spectrum", ((int)peakWavelength).ToString(), peakIndex, peakCount);
            }
        }

        /// <summary>
        /// Opens the communication channels with the spectrometers
        /// </summary>
        public override void Open()
        {
            try
            {
                // Opens every attached spectrometer. The device counts as open only if at least
                // one was found.
                numberOfSpectrometers = wrapper.openAllSpectrometers();
                if (numberOfSpectrometers != 0)
                    IsOpen = true;
                else
                    IsOpen = false;
            }
            catch (Exception)
            {
                IsOpen = false;
            }

        }

        /// <summary>
        /// Closes communication channels
        /// </summary>
        public override void Close()
        {
            if ((wrapper != null) && (IsOpen))
            {
                // closeAllSpectrometers is called only if Open found at least one device.
                if (numberOfSpectrometers > 0)
                    wrapper.closeAllSpectrometers();
                IsOpen = false;
            }
        }

        /// <summary>
        /// Overriden, virtual
        /// </summary>
        /// <param name="function"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override bool GetParam(string function, out float param)
        {
            // Each call takes a fresh spectrum, and returns false if the device is not open or the
            // acquisition failed and closed it. The name is matched by substring in the order
            // PeakWavelength, PeakIndex, PeakCount. An unknown name still returns true with NaN.
            param = float.NaN;
            GetSpectrum();
            if (function.Contains("PeakWavelength"))
            {
                param = peakWavelength;
            }
            else if (function.Contains("PeakIndex"))
            {
                param = peakIndex;
            }
            else if (function.Contains("PeakCount"))
            {
                param = peakCount;
            }

            return IsOpen;
        }

        public override bool GetParam(string function, out int param)
        {
            // Each call takes a fresh spectrum, and returns false if the device is not open or the
            // acquisition failed and closed it. An unknown name still returns true with -1. The
            // wavelength is truncated to a whole number.
            param = -1;
            GetSpectrum();
            if (function.Contains("PeakWavelength"))
            {
                param = (int)peakWavelength;
            }
            else if (function.Contains("PeakIndex"))
            {
                param = peakIndex;
            }
            else if (function.Contains("PeakCount"))
            {
                param = peakCount;
            }

            return IsOpen;
        }

        public override bool GetParam(string function, out string param)
        {
            // Each call takes a fresh spectrum, and returns false if the device is not open or the
            // acquisition failed and closed it. An unknown name still returns true with an empty
            // string.
            param = String.Empty;
            GetSpectrum();
            if (function.Contains("PeakWavelength"))
            {
                param = peakWavelength.ToString();
            }
            else if (function.Contains("PeakIndex"))
            {
                param = peakIndex.ToString();
            }
            else if (function.Contains("PeakCount"))
            {
                param = peakCount.ToString();
            }

            return IsOpen;
        }
        
    }
}
