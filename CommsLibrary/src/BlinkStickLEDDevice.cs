/*
 * Controls BlinkStick USB LEDs through BlinkStickDotNet. The static GetDevices fills a
 * serial-to-index map that every instance and the Device base share. DeviceName accepts only
 * serials already in that map, so GetDevices has to run before construction; otherwise the name
 * stays empty and Open matches nothing. Open enumerates the sticks again and keeps the matching
 * one. SendCommand then writes colours to it under a lock, and GetParam reads the current colour
 * back, clearing the connection flags when that read fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BlinkStickDotNet;

namespace CommsLibrary
{
    public class BlinkStickLEDDevice : Device
    {
        #region Private Members
        /// <summary>
        /// Keyed by serial and valued by the stick's position in the FindAll result; it is static,
        /// so one scan serves all instances.
        /// </summary>
        static private Dictionary<string, int> deviceList = new Dictionary<string, int>();
        private BlinkStick thisResource;
        private readonly Object writeLock = new Object();
        static private ArrayList functionList = new ArrayList() { "ReadColor" };
        private string deviceName = string.Empty;

        #endregion

        #region Properties

        static public Dictionary<string, int> DeviceList { get { return deviceList; } }
        static public ArrayList FunctionList { get { return functionList; } }

        /// <summary>
        /// Hides the base DeviceName. An unknown serial leaves the stored name unchanged, resets
        /// DeviceInstance to 0 and clears Connected.
        /// </summary>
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

        public BlinkStickLEDDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.BlinkStick;
            DeviceName = deviceSN;
            // Hands the same static dictionary to the base, so code holding a Device reference
            // sees the discovered serials too.
            base.DeviceList = deviceList;
            // Overrides whatever the DeviceName setter chose; only a successful Open or a later
            // DeviceName assignment sets it true.
            Connected = false;
        }

        /// <summary>
        /// Clears the map before scanning, so a FindAll failure, whose exception is swallowed,
        /// leaves it empty. Serials must be unique, as Dictionary.Add throws on a repeated key.
        /// </summary>
        static public void GetDevices()
        {
            deviceList.Clear();
            BlinkStick[] sticks = null;

            try
            {
                sticks = BlinkStick.FindAll();
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
            }
            
            if (sticks != null && sticks.Length > 0)
            {
                
                for (int index = 0; index < sticks.Length; index++)
                {
                    deviceList.Add(sticks[index].Serial, index); 
                }
            }
        }

        public override void Open()
        {
            BlinkStick[] sticks = null;
            
            try
            {
                sticks = BlinkStick.FindAll();
            }
            catch
            { 
                //Do nothing
            }
            // If FindAll failed, both flags are cleared; an empty array leaves them as they were.
            if (sticks != null)
            {
                foreach (BlinkStick stick in sticks)
                {
                    // Matching is by substring, so the first stick whose serial contains
                    // DeviceName is the one opened. An empty DeviceName matches no stick.
                    if (DeviceName.Length > 0 && stick.Serial.Contains(DeviceName))
                    {
                        try
                        {
                            thisResource = stick;
                            // Both flags follow OpenDevice's result; an exception clears both
                            // instead.
                            Connected = IsOpen = stick.OpenDevice();
                        }
                        catch
                        {
                            Connected = false;
                            IsOpen = false;
                        }
                        // Stops at the first match so that later, non-matching sticks do not clear
                        // the flags just set.
                        break;
                    }
                    else
                    {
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
        /// Connected and the held stick are left as they are.
        /// </summary>
        public override void Close()
        {
            if (thisResource != null)
                thisResource.CloseDevice();
            IsOpen = false;
        }

        /// <summary>
        /// Commands are colon-separated: "SetColor:&lt;colour&gt;" or
        /// "MorphColor:&lt;colour&gt;:&lt;int&gt;:&lt;int&gt;". For example, "MorphColor:red:500:3"
        /// passes "red", 500 and 3 to Morph. Unknown names, or no opened stick, return false;
        /// missing fields or non-numeric integers throw instead. The lock serialises calls made
        /// from several threads.
        /// </summary>
        public override bool SendCommand(string function)
        {
            lock (writeLock)
            {
                bool ok = false;
                string[] paramStr = function.Split(':');

                if (thisResource != null)
                {
                    switch (paramStr[0])
                    {
                        case "SetColor":
                            thisResource.SetColor(paramStr[1]);
                            ok = true;
                            break;
                            
                        case "MorphColor":
                            int transitionTime;
                            int blinkNumber;
                            transitionTime = Convert.ToInt32(paramStr[2]);
                            blinkNumber = Convert.ToInt32(paramStr[3]);
                            thisResource.Morph(paramStr[1], transitionTime, blinkNumber);
                            ok = true;
                            break;
                    }
                }
                return ok;
            }
        }

        /// <summary>
        /// Only queries containing "ReadColor" do anything; others return false with an empty
        /// string. LastQuery is stamped on every call, LastReply only on success.
        /// </summary>
        public override bool GetParam(string function, out string param)
        {
            byte red = 0x000000;
            byte green = 0x000000;
            byte blue = 0x000000;

            bool ok = false;
            param = "";

            LastQuery = DateTime.Now;

            if (function.Contains("ReadColor"))
            {
                // Short-circuits so GetColor is never called on a null stick.
                ok = thisResource != null && thisResource.GetColor(out red, out green, out blue);

                if (ok && thisResource.Connected)
                {
                    // Formats as uppercase #RRGGBB: red 255, green 16 and blue 0 give "#FF1000".
                    param = "#" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2");
                    LastReply = DateTime.Now;
                }
                else
                {
                    IsOpen = Connected = false;
                }
            }

            return ok;
        }

        #endregion
    }
}
