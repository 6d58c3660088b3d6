using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace CommsLibrary
{
    /// <summary>
    /// USB HID transport for a laser. Commands go out as 65-byte HID reports and replies arrive
    /// through an event. One static mutex, shared by every instance, serializes port access.
    /// </summary>
    public class USBCom : Device, ISerial
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="USBCom"/> class.
        /// </summary>

        public USBCom()
        {
            TypeOfDevice = DeviceType.USBLaser;
            DeviceInstance = 0;

            /// Attach to all the events in Cypress USBPort
            usb.OnDataSend += new EventHandler(this.usb_OnDataSend);
            usb.OnDeviceRemoved += new EventHandler(this.usb_OnDeviceRemoved);
            usb.OnSpecifiedDeviceArrived += new EventHandler(this.usb_OnSpecifiedDeviceArrived);
            usb.OnDeviceArrived += new EventHandler(this.usb_OnDeviceArrived);
            usb.OnSpecifiedDeviceRemoved += new EventHandler(this.usb_OnSpecifiedDeviceRemoved);

        }

        /// <summary>
        /// Finalizes an instance of the <see cref="USBCom"/> class.
        /// Allows an <see cref="Object"/> to attempt to free resources and perform other cleanup operations before the <see cref="Object"/> is reclaimed by garbage collection.
        /// </summary>
        ~USBCom()
        {
            /// Release all the events in Cypress USBPort
            usb.OnDataSend -= new EventHandler(this.usb_OnDataSend);
            usb.OnDeviceRemoved -= new EventHandler(this.usb_OnDeviceRemoved);
            usb.OnSpecifiedDeviceArrived -= new EventHandler(this.usb_OnSpecifiedDeviceArrived);
            usb.OnDeviceArrived -= new EventHandler(this.usb_OnDeviceArrived);
            usb.OnSpecifiedDeviceRemoved -= new EventHandler(this.usb_OnSpecifiedDeviceRemoved);

            if (heartbeatTimer != null)
            {
                heartbeatTimer.Dispose();
            }
            
        }

        /// <summary>
        /// These events are passed up to the main window when the specified device has been connected/plugged in our removed
        /// </summary>
        public event EventHandler SpecifiedDeviceArrived;
        public event EventHandler DeviceArrived;
        public event EventHandler SpecifiedDeviceRemoved;
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Gets or sets the name of the port.
        /// </summary>
        /// <value>The name of the port.</value>
        public string PortName
        {
            get { return "USB"; }
            set 
            {  
                /// non-functional for USB
            }
        }

        /// <summary>
        /// Gets or sets the baud rate.
        /// </summary>
        /// <value>The baud rate.</value>
        public int BaudRate
        {
            get { return baudRate; }
            set { baudRate = value; }
        }
        /// <summary>
        /// Open USB device
        /// </summary>
        /// 

        private UsbHidPort usb = new UsbHidPort();
        /// <summary>
        /// Reply text from the last transaction. The receive handler writes it, and Transaction
        /// copies it after the reply wait ends.
        /// </summary>
        private string rec_data = new string('x', 0);
        /// <summary>
        /// Static, so all USBCom instances take the same mutex. GetMutex waits with no timeout.
        /// </summary>
        private static Mutex mutex = new Mutex();
        private static object locker = new object();
        private int baudRate = 480000000;
        private string promptText = "";

        /// <summary>
        /// Tries the HID product id first and, if that finds nothing, the virtual COM product id.
        /// Only the second path checks the prompt, and it accepts the device only when the prompt
        /// reply contains "CHAMELEON".
        /// </summary>
        public override void Open()
        {
            // Takes the shared lock before the mutex, in the same order as Transaction, so a
            // query from another thread waits for Open instead of holding the lock while it
            // waits for the mutex. Both can be re-entered by the thread that owns them, which
            // is why SendCommand and GetParam below can take them again inside Open.
            lock (locker)
            {
                if (GetMutex())
                {
                    if (Connected == false)
                    {
                        try
                        {
                            usb.ProductId = 0x00c8;
                            usb.VendorId = 0x0d4d;
                            // If this throws, SpecifiedDevice is read right after, so the result of
                            // this probe is judged by SpecifiedDevice, not by the exception.
                            usb.CheckDevicePresent();
                        }
                        catch (Exception)
                        {
                            Connected = false;
                        }
                        if (usb.SpecifiedDevice != null)
                        {
                            Connected = IsOpen = true;
                        }
                        else // try the virtual com port USB
                        {
                            try
                            {
                                usb.ProductId = 0x00c9;
                                usb.VendorId = 0x0d4d;
                                usb.CheckDevicePresent();
                            }
                            catch (Exception)
                            {
                                Connected = IsOpen = false;
                            }
                            if (usb.SpecifiedDevice != null)
                            {
                                // Connected has to be true before SendCommand, because Transaction
                                // returns false at once while disconnected.
                                Connected = true;
                                SendCommand("PROMPT=1");
                                string prompt = "";
                                // An empty query with the prompt turned on makes the reply carry the
                                // prompt text that is checked below.
                                GetParam("", out prompt);
                                if (prompt.Contains("CHAMELEON"))
                                {
                                    promptText = "Chameleon>";
                                    IsOpen = true;
                                }
                                else
                                {
                                    IsOpen = false;
                                }
                                // The prompt is turned off again even when the device was rejected, so
                                // later replies carry no prompt.
                                SendCommand("PROMPT=0");
                            }
                        }
                        if (IsOpen && Connected)
                        {   //Set up heartbeat timer to check the responsiveness of the USB device
                            if (heartbeatTimer != null)
                            {
                                heartbeatTimer.Dispose();
                            }
                            // Polls every 1000 ms, first after 1000 ms. SendHeartbeat skips the poll
                            // when a query went out within the last second.
                            heartbeatTimer = new System.Threading.Timer(SendHeartbeat, null, 1000, 1000);
                        }
                    }
                    ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Close USB device
        /// </summary>
        public override void Close()
        {
            if (GetMutex())
            {
                // Connected and IsOpen are cleared only when no device is present. Otherwise they
                // stay set after Close, and only the heartbeat timer stops.
                if (usb.SpecifiedDevice == null)
                {
                    Connected = IsOpen = false;
                }
                if (heartbeatTimer != null)
                {
                    heartbeatTimer.Dispose();
                }
                ReleaseMutex();
            }
        }

        /// <summary>
        /// Registers the handle.
        /// </summary>
        /// <param name="Handle">The handle.</param>
        public void RegisterHandle(IntPtr Handle)
        {
            usb.RegisterHandle(Handle);
        }

        /// <summary>
        /// Parses the messages.
        /// </summary>
        /// <param name="m">The message object.</param>
        public void ParseMessages(ref Message m)
        {
            usb.ParseMessages(ref m);
        }

        //if a device handle is looking for our usb name(pid,vid), 
        //the device is connected a device arrived event.
        #region Events

        /// <summary>
        /// Used to check if data is sent to USB device
        /// </summary>
        private void usb_OnDataSend(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Used to check is USB device is plugged in or arrives
        /// </summary>
        private void usb_OnDeviceArrived(object sender, EventArgs e)
        {
            Connected = true;
            if (DeviceArrived != null)
            {
                DeviceArrived(sender, e);
            }
        }

        /// <summary>
        /// Used to check if USB is removed
        /// </summary>
        private void usb_OnDeviceRemoved(object sender, EventArgs e)
        {
            Connected = false;
            if (DeviceRemoved != null)
            {
                DeviceRemoved(sender, e);
            }
        }

        /// <summary>
        /// Used to check for USB port specific calls
        /// </summary>
        private void usb_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            Connected = false;
            if (SpecifiedDeviceRemoved != null)
            {
                SpecifiedDeviceRemoved(sender, e);
            }
        }

        /// <summary>
        /// Used for connection calls for USB port
        /// </summary>
        private void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            Connected = true;
            if (SpecifiedDeviceArrived != null)
            {
                SpecifiedDeviceArrived(sender, e);
            }
        }

        /// <summary>
        /// Used for sending on string to USB Device
        /// </summary>
        /// <param name="command">The command to be sent</param>
        /// <returns>Boolean value of true if transaction was successfull</returns>
        public override bool SendCommand(string command)
        {
            string reply;
            return Transaction(command, out reply);
        }

        /// <summary>
        /// Transaction with the USB device to be either sent and/or recieved
        /// </summary>
        /// <param name="command">The control command or query</param>
        /// <param name="reply">The expected reply from device. This will be empty for non-queries</param>
        /// <returns>Boolean value to determine sucess of function returning a boolean value(0 or 1, T or F)</returns>
        public bool Transaction(string command, out string reply)
        {
            // Holds the instance-wide lock and then the shared mutex. A reply counts as received
            // only when the receive handler sets gotReply within 4 seconds.
            bool success = true;
            lock(locker)
            {
                string querycommand = command;
                reply = "";
                gotReply = false;
                success = true;
                DateTime sentTime = System.DateTime.Now;
                if (!Connected)
                {
                    return false;
                }
                if (GetMutex())
                {
                    // The mutex is released in finally, so a command that cannot be put into the
                    // report throws without leaving the mutex held.
                    try
                    {
                        LastQuery = System.DateTime.Now;
                        querycommand = querycommand.Trim();
                        // Report layout: byte 0 is the report id, byte 1 holds the flags, and byte 2
                        // is the total of text length plus 3. Text starts at byte 3. A command longer
                        // than 61 characters after adding CR overflows the 65-byte buffer.
                        byte[] buf = new byte[65];
                        querycommand += '\r';
                        buf[0] = 0;
                        buf[1] = 0;
                        // Example: "?UPTIME" plus CR is 8 characters, so byte 2 holds 11.
                        buf[2] = (byte)(querycommand.Length + 3);
                        for (int i = 3; i < querycommand.Length + 3; i++)
                        {
                            // Convert.ToByte throws for characters above 255.
                            buf[i] = Convert.ToByte(querycommand[i - 3]);
                        }
                        if (usb.SpecifiedDevice != null)
                        {
                            // The handler is attached only for the duration of this exchange, so
                            // packets that arrive outside a transaction are not parsed.
                            usb.OnDataRecieved += new DataRecievedEventHandler(usb_OnDataRecieved_String);
                            usb.SpecifiedDevice.SendData(buf);
                            TimeSpan mytimer = System.DateTime.Now - sentTime;
                            // Busy-waits on the CPU for up to 4 seconds. The handler runs on another
                            // thread and sets gotReply.
                            while (gotReply == false && (mytimer.TotalSeconds) < 4.0)
                            {
                                mytimer = System.DateTime.Now - sentTime;
                            }
                            if (gotReply)
                            {
                                LastReply = System.DateTime.Now;
                            }
                            usb.OnDataRecieved -= new DataRecievedEventHandler(usb_OnDataRecieved_String);
                            success = gotReply;
                            gotReply = false;
                        }
                        else
                        {
                            Connected = false;
                            IsOpen = false;
                            success = false;
                        }
                    }
                    finally
                    {
                        ReleaseMutex();
                    }
                    // rec_data is returned even after a timeout, so it can hold text from an
                    // earlier reply or a partial one.
                    reply = rec_data;
                }
            }
            return success;

        }
        /// <summary>
        /// Gets the parameter from USB device
        /// </summary>
        /// <param name="query">The query to be sent</param>
        /// <param name="param">The parameter returned by the device</param>
        /// <returns>Boolean value to determine sucess of time out</returns>
        public override bool GetParam(string query, out string param)
        {
            if (Transaction(query, out param))
            {
                if (param != "")
                {
                    return true;
                }
            }
            return false;

        }
        /// <summary>
        /// Gets the parameter from USB device
        /// </summary>
        /// <param name="query">The query to be sent</param>
        /// <param name="param">The parameter returned by the device</param>
        /// <returns>Boolean value to determine sucess of time out</returns>
        public override bool GetParam(string query, out int param)
        {
            // Fails, with param 0, when the query fails or the text does not parse.
            string text;
            param = 0;
            return GetParam(query, out text) && int.TryParse(text, out param);

        }

        /// <summary>
        /// Gets the parameter from USB device
        /// </summary>
        /// <param name="query">The query to be sent</param>
        /// <param name="param">The parameter returned by the device</param>
        /// <returns>Boolean value to determine sucess of time out</returns>
        public override bool GetParam(string query, out float param)
        {
            // Fails, with param 0, when the query fails or the text does not parse.
            string text;
            param = 0;
            return GetParam(query, out text) && float.TryParse(text, out param);

        }

        /// <summary>
        /// Send a better heartbeat function.
        /// </summary>
        private void SendHeartbeat(object stateInfo)
        {
            //Checks if Device is opened and connected properly,
            //if so sends uptime query
            // throws away uptime query to see (in console) if the heartbeat working as expected.
            if (IsOpen && Connected)
            {
                // Skips the poll while other traffic is recent, so heartbeat queries do not add to
                // active command traffic.
                if ((DateTime.Now - LastQuery).TotalSeconds >= 1) // Send heartbeat only if no message is sent withing the last 1s
                {
                    float heartbeat;
                    // The reply value is only written to the console. A failed poll is not acted
                    // on here.
                    GetParam("?UPTIME", out heartbeat);
                    Console.WriteLine("USB heartbeat: " + heartbeat.ToString());
                }
            }
        }

        #endregion

        #region unsure usb functions 

        /// <summary>
        /// Used for data recieved events when using string as data type to send or revieve data using USB
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="args">Event arguments</param>
        private void usb_OnDataRecieved_String(object sender, DataRecievedEventArgs args)
        {
            // Byte 1 holds the flags. Bit 0x80 marks the first packet and 0x40 means more packets
            // follow. Neither set means a single complete packet.
            bool firstPacket = (args.data[1] & 0x80) != 0;
            bool morePacketsNeeded = (args.data[1] & 0x40) != 0;
            if ((!firstPacket) && (!morePacketsNeeded))
            {
                rec_data = "";
                rec_data = StringStripper(args.data);
                gotReply = true;
            }
            else if ((firstPacket) && (morePacketsNeeded))
            {
                rec_data = "";
                packetCounter = args.data[2];
                // Byte 2 is forced to 0x40 so StringStripper takes the whole report's text. For a
                // middle packet, byte 2 keeps the packet count, which is stored in packetCounter.
                args.data[2] = 0x40; /* This splits the packet every 64 bytes, otherwise we have to wait until all packets arrive. */  
                rec_data = StringStripper(args.data);
                gotReply = false;
            }
            else if ((!firstPacket) && (morePacketsNeeded))
            {
                packetCounter--;
                args.data[2] = 0x40;/* This splits the packet every 64 bytes, otherwise we have to wait until all packets arrive. */
                rec_data += StringStripper(args.data);
                gotReply = false;
            }
            else if ((firstPacket) && (!morePacketsNeeded))
            {
                // First flag set with no more flag means the data is appended to rec_data, which
                // is not cleared first.
                rec_data += StringStripper(args.data);
                gotReply = true;
            }
        }
        #endregion

        private bool gotReply;
        private int packetCounter;
        private int delayBetweenBytes;
        private System.Threading.Timer heartbeatTimer;

        public int DelayBetweenBytes
        {
            get { return delayBetweenBytes; }
        }

        public string PromptText
        {
            get { return promptText; }
        }

        public void WriteLine(string command)
        {

        }

        public string ReadLine()
        {
            return "";
        }

        public void WriteByte(char x)
        {

        }

        public int ReadByte()
        {
            return 0;
        }
        /// <summary>
        /// Byte 2 is the end index of the text. Bytes up to index byte 2 are kept, and the three
        /// header bytes are dropped. Example: byte 2 = 11 keeps indices 3 to 11, which is 9
        /// characters. This throws if byte 2 + 1 is longer than the packet.
        /// </summary>
        private string StringStripper(Byte[] wholePacket) // This method strips the command from the rest of the packet
        {
            string description = "";
            System.Text.Encoding.ASCII.GetString(wholePacket);
            description = System.Text.Encoding.ASCII.GetString(wholePacket);
            description = description.Remove(wholePacket[2] + 1, description.Length - (wholePacket[2] + 1));
            description = description.Remove(0, 3);

            return description;
        }


        public bool GetMutex()
        {
            return mutex.WaitOne();
        }
        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }
    }


}
