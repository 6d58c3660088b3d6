/*
 * Base implementation of IDevice that holds the state every device shares: type, name, instance
 * index, connection and open flags, query and reply timestamps, and a name-to-index map. Its
 * virtual operations do nothing and report failure, so a subclass overrides only what it supports.
 * DeviceName accepts only names present in DeviceList, so a subclass fills or swaps in its own map
 * before assigning a name.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CommsLibrary
{
    public class Device : IDevice
    {
        #region Private Members

        private DeviceType typeOfDevice = DeviceType.Undefined;
        private string deviceName = "";

        private int deviceInstance = 0;

        private bool connected = false;
        private bool isOpen = false;

        /// <summary>
        /// Both timestamps start at construction time, not at any real exchange.
        /// </summary>
        private DateTime lastReply = DateTime.Now;
        private DateTime lastQuery = DateTime.Now;

        private Dictionary<string, int> deviceList = new Dictionary<string, int>();

        #endregion

        #region Properties

        public DeviceType TypeOfDevice
        {
            get 
            {
                return this.typeOfDevice; 
            }
            set
            {
                this.typeOfDevice = value;
            }
        }

        public int DeviceInstance
        {
            get 
            { 
                return this.deviceInstance; 
            }
            set
            {
                this.deviceInstance = value;
            }
        }

        public string DeviceName
        {
            get 
            { 
                return this.deviceName; 
            }

            // An unknown name is not stored: the previous name stays, the instance index drops to
            // 0 and Connected is cleared.
            set
            {
                if (DeviceList.ContainsKey(value))
                {
                    this.deviceName = value;
                    Connected = true;
                    DeviceInstance = DeviceList[value];
                }
                else
                {
                    this.deviceInstance = 0;
                    Connected = false;
                }
            }
        }

        public bool Connected
        {
            get 
            { 
                return this.connected; 
            }
            set
            {
                this.connected = value;
            }
        }

        public bool IsOpen
        {
            get { return this.isOpen; }
            set { this.isOpen = value; }
        }

        public DateTime LastReply
        {
            get 
            { 
                return this.lastReply; 
            }
            set
            {
                this.lastReply = value;
            }
        }

        public DateTime LastQuery
        {
            get 
            { 
                return this.lastQuery; 
            }
            set
            {
                this.lastQuery = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Does nothing. The device classes here declare their own static GetDevices, which hides
        /// this method rather than overriding it, so a call through a Device reference runs this
        /// empty one.
        /// </summary>
        public virtual void GetDevices()
        {

        }

        public virtual Dictionary<string, int> DeviceList 
        { 
            get 
            { 
                return deviceList; 
            }

            // Lets a subclass replace the map with its shared static one, which the DeviceName
            // setter then checks.
            set { this.deviceList = value; }
        }

        public virtual ArrayList FunctionList
        {
            // Returns a new empty list on each call. The derived static FunctionList properties
            // hide this one and are not reached through a Device reference.
            get 
            { 
                return new ArrayList(); 
            }
        }

        public virtual void Open()
        {
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// Default for unsupported queries is an empty string and false; the int and float
        /// overloads below give -1 and NaN.
        /// </summary>
        public virtual bool GetParam(string function, out string param)
        {
            param = string.Empty;
            return false;
        }

        public virtual bool GetParam(string function, out int param)
        {
            param = -1;
            return false;
        }

        public virtual bool GetParam(string query, out float param)
        {
            param = float.NaN;

            return false;
        }

        public virtual bool SendCommand(string command)
        {
            return false;
        }

        #endregion
    }
}
