using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Diagnostics;
namespace CommsLibrary
{
    /// <summary>
    /// Control class to interface with a Talisker Compact laser.
    /// </summary>
    public class TaliskerCompactPort : Device, ISerial
    {
        /// <summary>
        /// This is a string indicating the end of a reply and is equal to chr(3) i.e., 0x03
        /// </summary>
        static private readonly string ETX = "\x03";
        /// <summary>
        /// A timeout value meaning 'no activity has taken place'
        /// </summary>
        const int basicSerialTimeout = 5000;

        /// <summary>
        /// Written in Open and SwitchBootLoader; if the event source cannot be used, Open clears
        /// eventLogOk on the first write and every later write is skipped.
        /// </summary>
        private EventLog theEventLog = new EventLog();
        private bool eventLogOk = true;

        // The method signature for the delagate/event
        /// <summary>
        /// signature to be used in an event that handles dis-connection i.e., no contact with a device.
        /// </summary>
        /// <param name="sender">This is the source of the event</param>
        /// <param name="args">Additional event data</param>
        public delegate void DisconnectionEventSignature(Object sender, EventArgs args);

        /// <summary>
        /// A single line of the parameter table returned by the laser
        /// </summary>
        public struct ParamLineSplit
        {
            /// <summary>
            /// The current value of the parameter
            /// </summary>
            public string ActualValue;
            /// <summary>
            /// The range of values the parameter may take
            /// </summary>
            public string Range;
            /// <summary>
            /// Description of the parameter
            /// </summary>
            public string Description;
            /// <summary>
            /// True if the parameter cannot be set
            /// </summary>
            public bool ReadOnly;
        }

        /// <summary>
        /// Occurs when there is dis-connection with a connected device. This occurs principally if the device has been switched off. 
        /// </summary>
        public event DisconnectionEventSignature DisconnectionEvent
        {
            // Lock-free subscribe: rebuild the combined delegate and swap it in with
            // CompareExchange, looping until no other thread has changed eventHandler in between.
            add
            {
                DisconnectionEventSignature eventHandlerHandle;
                // Read the current value of multicastDelegate field
                DisconnectionEventSignature oldValue = this.eventHandler;
                DisconnectionEventSignature newValue;
                do
                {
                    // Remember the current value
                    eventHandlerHandle = oldValue;

                    // Combine the new method with the existing list
                    newValue = (DisconnectionEventSignature)Delegate.Combine(eventHandlerHandle, value);

                    // Update the event
                    oldValue = Interlocked.CompareExchange<DisconnectionEventSignature>(ref this.eventHandler, newValue, eventHandlerHandle);
                    // Repeat until successfully updated, as another thread might be changing the event right now
                } while (oldValue != eventHandlerHandle);
            }
            // Same compare-and-swap loop as add; removing a handler that is not in the list leaves
            // the delegate unchanged and the loop ends on its first pass.
            remove
            {
                DisconnectionEventSignature eventHandlerHandle;
                // Read the current value of eventHandler field
                DisconnectionEventSignature oldValue = this.eventHandler;
                DisconnectionEventSignature newValue;
                do
                {
                    // Remember the current value
                    eventHandlerHandle = oldValue;

                    // Remove the new method from the value
                    newValue = (DisconnectionEventSignature)Delegate.Remove(oldValue, value);

                    // Update the event
                    oldValue = Interlocked.CompareExchange<DisconnectionEventSignature>(ref this.eventHandler, newValue, eventHandlerHandle);
                    // Repeat until successfully updated, as another thread might be changing the event right now
                } while (oldValue != eventHandlerHandle);
            }
        }

        /// <summary>
        /// Invoked directly from RawTransaction and the boot-loader switches, each after a null
        /// check.
        /// </summary>
        private DisconnectionEventSignature eventHandler;

        /// <summary>
        /// Represents the port communications object
        /// </summary>
        private SerialPort laserPort;

        /// <summary>
        /// Holds the original baudrate if the laser port has been opened
        /// </summary>
        private int originalBaudrate;


        #region Public properties, and variables
        /// <summary>
        /// Only stored and returned in the code shown; nothing here waits on it between queries.
        /// </summary>
        private int minTimeBetweenQueries = 0;
        /// <summary>
        /// Sets or gets the minimum time between queries, used as a way to stop repeated queries of the Talisker
        /// </summary>
       public int MinTimeBetweenQueries
        {
            get { return minTimeBetweenQueries; }
            set { minTimeBetweenQueries = value; }
        }

        /// <summary>
        /// Set to 50 by Open; while nonzero, WriteLine and WriteByte use Write instead of the
        /// SerialPort line methods.
        /// </summary>
        private int delayBetweenBytes = 0;
        /// <summary>
        /// Gets the number of milliseconds to wait between each byte
        /// </summary>
        public int DelayBetweenBytes
        {
            get { return delayBetweenBytes; }
        }

        /// <summary>
        /// Gets the prompt text 
        /// </summary>
        public string PromptText
        {
            get { return promptText; }
        }

        /// <summary>
        /// Gets or sets the port name e.g. COM1
        /// </summary>
        public string PortName
        {
            get { return laserPort.PortName; }
            set
            {
                // A port name cannot be changed on an open SerialPort, so the new name is ignored
                // while the port is open.
                if (!IsOpen)
                    laserPort.PortName = value;
            }
        }

        /// <summary>
        /// Gets or sets baud rate to use in serial interface.
        /// </summary>
        public int BaudRate
        {
            get { return laserPort.BaudRate; }
            set
            {
                // SerialPort is closed, reconfigured and reopened here, with a 200 ms pause before
                // reopening; a failed reopen is swallowed and leaves IsOpen false.
                if (IsOpen)
                {
                    laserPort.Close();
                    laserPort.BaudRate = value;
                    Thread.Sleep(200);
                    try
                    {
                        laserPort.Open();
                    }
                    catch (Exception)
                    {
                    }
                    IsOpen = laserPort.IsOpen;
                }
                else
                    laserPort.BaudRate = value;
            }
        }
        /// <summary>
        /// Gets or sets the parity to use in the serial interface
        /// </summary>
        public Parity Parity
        {
            get { return laserPort.Parity; }
            set { laserPort.Parity = value; }
        }
        /// <summary>
        /// Gets or sets the stop bits to use in the serial interface
        /// </summary>
        public StopBits StopBits
        {
            get { return laserPort.StopBits; }
            set { laserPort.StopBits = value; }
        }
        /// <summary>
        /// Gets or sets the number of data bits to use in the serial interface
        /// </summary>
        public int DataBits
        {
            get { return laserPort.DataBits; }
            set { laserPort.DataBits = value; }
        }
        #endregion

        /// <summary>
        /// Holds the prompt found by Open, either "RAPIDNX&gt;" (normal firmware) or "BTL&gt;"
        /// (boot loader); it stays empty until a prompt is recognised.
        /// </summary>
        private string promptText = "";

        // This mutex provides thread safety. Due to having to send to the same device a number of articulations at once 
        // or to have a number of timeouts
        // a means of mutually excluding access to the laser in its object was required
        private Mutex mutex = new Mutex();

        /// <summary>
        /// Initialises a Talisker Compact laser.
        /// </summary>
        /// <param name="portName">
        /// The name of the com port to use, as a string value. e.g., "COM8"
        /// </param>
        public TaliskerCompactPort(string portName)
        {
            // DeviceInstance is fixed at 0 because this device is reached by port name, not
            // through a device list.
            TypeOfDevice = DeviceType.Laser;
            this.DeviceInstance = 0;
            laserPort = new System.IO.Ports.SerialPort();
            laserPort.PortName = portName;
            // CR LF terminator; WriteLine adds it, and Close skips its shutdown commands when
            // NewLine is ";".
            laserPort.NewLine = "\r\n";
            laserPort.ReadTimeout = basicSerialTimeout;
            laserPort.WriteTimeout = basicSerialTimeout;
            // The event source must exist, or be creatable by this process, for WriteEntry to
            // work; Open turns off logging when a SecurityException is thrown.
            theEventLog.Source = "CoherentGLAEventSource";

        }

        /// <summary>
        /// Opens laser object for further communication.
        /// 
        /// This makes up to two attempts to connect to the laser.
        /// </summary>
        public override void Open()
        {
            // Baud rate to try after a failed attempt; it steps through standard rates from 1200
            // to 115200 and wraps round, and is set on the closed port for the next attempt.
            int testBaudrate = this.BaudRate;
            int i = 0;
            bool found = false;
            try
            {
                // Only SecurityException is caught here; the result decides eventLogOk for the
                // lifetime of this object.
                theEventLog.WriteEntry("Opening TaliskerCompactPort object.", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }
            catch (System.Security.SecurityException)
            {
                eventLogOk = false;
            }

            Connected = false;
            originalBaudrate = 0;

            // Two attempts at most; i is incremented inside the test, so the loop body runs for i
            // = 1 and 2.
            while ((!found) && (i++ < 2))
            {
                if (IsOpen)
                {
                    laserPort.Close();
                }
                // Gives the port time to settle after Close before it is reopened.
                Thread.Sleep(200);
                try
                {
                    laserPort.Open();
                }
                catch (Exception exception)
                {
                    if (eventLogOk)
                    {
                        theEventLog.WriteEntry("TaliskerCompactPort. Open. Failed to open " + PortName + " at " + BaudRate + ".\r\n" + "\r\nThe message was: \r\n" + exception.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                    }
                }


                if (laserPort.IsOpen)
                {
                    try
                    {
                        // IsOpen must be true before WriteLine, which sends nothing otherwise.
                        IsOpen = true;
                        // Clears anything already buffered so the prompt search below sees only
                        // replies to these commands.
                        laserPort.ReadExisting();

                        delayBetweenBytes = 50;
                        // Each setting is followed by a 250 ms wait instead of a read, so its
                        // reply gathers in the buffer until the single ReadExisting below.
                        WriteLine("SEEDER:DIRECT=0");
                        Thread.Sleep(250);
                        WriteLine("SYS:PROMPT=1");// Just switch to PROMPT=1
                        Thread.Sleep(250); // wait enough for 1 complete reply
                        WriteLine("SYS:ECHO=1");
                        Thread.Sleep(250); // wait enough for 1 complete reply
                        WriteLine("?SYS:SV");
                        Thread.Sleep(250);
                        // Everything received during the set-up commands is searched at once; the
                        // prompt may be anywhere in it.
                        this.promptText = laserPort.ReadExisting();
                        // Am presuming if the first part of this matches then the rest will match
                        if (this.promptText.Contains("RAPIDNX>"))
                        {
                            promptText = "RAPIDNX>";
                            found = true;
                        }
                        else if (this.promptText.Contains("BTL>"))
                        {
                            promptText = "BTL>";
                            found = true;
                        }
                        else
                        {
                            // An open port with no recognised prompt counts as failure, and the
                            // port is closed before the next attempt.
                            found = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (eventLogOk)
                        {
                            theEventLog.WriteEntry("TaliskerCompactPort. Open. Failed trying to read the command prompt from laser.\r\n" + "The last string read was:" + this.promptText + "\r\nThe message was: \r\n" + exception.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                        }

                        Console.WriteLine(exception.ToString());
                    }
                }

                if (!found)
                {
                    try
                    {
                        laserPort.Close();
                        IsOpen = laserPort.IsOpen;
                    }
                    catch (IOException)
                    {

                    }

                    // A rate outside the table stays unchanged, so the second attempt then repeats
                    // the same rate.
                    switch (testBaudrate)
                    {
                        case 1200:
                            testBaudrate = 2400;
                            break;
                        case 2400:
                            testBaudrate = 4800;
                            break;
                        case 4800:
                            testBaudrate = 9600;
                            break;
                        case 9600:
                            testBaudrate = 19200;
                            break;
                        case 19200:
                            testBaudrate = 38400;
                            break;
                        case 38400:
                            testBaudrate = 57600;
                            break;
                        case 57600:
                            testBaudrate = 115200;
                            break;
                        case 115200:
                            testBaudrate = 1200;
                            break;
                        default:
                            break;
                    }
                    laserPort.BaudRate = testBaudrate;
                }
            }

            if (found)
            {
                Connected = true;
                // Remembered so Close can put the laser back to this rate if BaudRate is changed
                // while connected.
                originalBaudrate = BaudRate;
            }
            else
            {
                if (eventLogOk)
                {
                    theEventLog.WriteEntry("TaliskerCompactPort. Open. Failed attempting to connect to laser.\r\n" + "PortName=" + PortName + "\r\nBaudRate=" + BaudRate + "\r\nThe last string read was:" + this.promptText + "\r\n", EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                }
                Connected = false;
                laserPort.Close();
                IsOpen = laserPort.IsOpen;
            }
        }

        /// <summary>
        /// Closes port to the laser making the laser available to other processes.
        /// </summary>
        public override void Close()
        {
            // Skipped when the line terminator is ";", so these restore commands go out only with
            // the normal terminator.
            if ((Connected)&&(laserPort.NewLine != ";"))
            {
                try
                {
                    WriteLine("E=1");
                    // Consumes one line of reply; on a silent device this blocks for up to
                    // ReadTimeout (5000 ms) and then goes to the catch.
                    ReadLine();
                    WriteLine("PROMPT=1");
                    if (originalBaudrate != BaudRate)
                    {
                        // The laser is sent its new rate first, then the local port is switched to
                        // match.
                        WriteLine("B=" + originalBaudrate.ToString());
                        BaudRate = originalBaudrate;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }
            Connected = false;
            if (laserPort.IsOpen)
            {
                laserPort.Close();
            }
            IsOpen = laserPort.IsOpen;
        }

        /// <summary>
        /// Carries out a transaction where you send a command to the laser and wait for a response as per a query.
        /// 
        /// It puts a timeout on the response and will try and recover the communications if it fails. 
        /// </summary>
        /// <param name="command">Command to be sent to laser</param>
        /// <param name="reply">Result following a succesfull query</param>
        /// <returns>Returns true if the transaction worked, and value was obtained in the 'reply' return variable. 
        /// Returns false of the transaction failed or did not return a value.
        /// </returns>
        public bool Transaction(string command, out string reply)
        {
            bool bPass;

            if (!Connected)
            {
                reply = "";
                return false;
            }
            bPass = RawTransaction(command, out reply);

            // Tab-separated replies keep only the last field, for example "Temp\t25.3" gives
            // "25.3"; any reply containing a tab counts as a pass even if RawTransaction failed.
            if (reply.Contains("\t"))
            {
                string[] arr;
                arr = reply.Split('\t');
                reply = arr[arr.Length - 1];
                bPass = true;
            }

            // Apparently there is no acknowledgement back when you switch off E
            // So find fail every 10 seconds sending E=0 and checking for errors, 
            //and therefore if a 'pass' has not been seen
            if (!bPass)
            {
                // Recovery is throttled to once per 10 seconds: on failure, echo and prompt are
                // switched back on, as Open and Close leave them, so later replies keep the format
                // this class parses.
                TimeSpan t = DateTime.Now - lastEchoTime;
                if (IsOpen && (t.TotalSeconds > 10))
                {
                    lastEchoTime = DateTime.Now;
                    WriteLine("E=1");
                    Thread.Sleep(100);
                    WriteLine("PROMPT=1");
                    Thread.Sleep(100);
                }
            }


            return bPass;
        }

        // keep track of when we last received a message from the laser
        private DateTime lastEchoTime = DateTime.Now;

        /// <summary>
        /// Laser query, which does not include the checks you get with the normal query.
        /// </summary>
        /// <param name="query">Query to send</param>
        /// <param name="lines">Response</param>
        /// <returns>True if a response was received, otherwise false when the device did not return a response</returns>
        public bool RawTransaction(string query, out string lines)
        {
            int attempts = 0;
            string reading = string.Empty;
            bool bSuccess = false;
            Stopwatch sw = new Stopwatch();
            int iETX_Location;


            // Without both IsOpen and Connected no bytes are sent, and the result is false with an
            // empty reply.
            if (IsOpen && Connected)
            {
                // Have all three attempts load up the buffer
                while (!bSuccess && (attempts < 3))
                {
                    // Up to three attempts; each one starts from an empty reading, so no text of a
                    // failed attempt is kept.
                    try
                    {
                        // Locks this object rather than the Mutex below, so GetMutex/ReleaseMutex
                        // do not exclude callers of this method.
                        Monitor.Enter(this);
                        try
                        {

                            // Drops stale bytes so the ETX search matches the reply to this query
                            // only.
                            laserPort.DiscardInBuffer();
                            reading = string.Empty;

                            WriteLine(query);
                            LastQuery = DateTime.Now;

                            sw.Restart();
                            // Polls without sleeping until an ETX arrives or ReadTimeout (5000 ms)
                            // passes; this busy-waits one CPU core.
                            while (!(reading.Contains(ETX)) && (sw.ElapsedMilliseconds < laserPort.ReadTimeout))
                            {
                                reading += laserPort.ReadExisting();
                            }
                            sw.Stop();

                            // A reply that ends with ETX exactly at the timeout is still treated
                            // as a timeout.
                            if (sw.ElapsedMilliseconds >= laserPort.ReadTimeout)
                            {
                                throw (new TimeoutException());
                            }

                            // Cut off the ETX at the end not needed
                            iETX_Location = reading.LastIndexOf(ETX);
                            // Cuts at the last ETX, so any bytes after it are dropped as well, for
                            // example "OK\x03x" becomes "OK".
                            reading = reading.Remove(iETX_Location, reading.Length - iETX_Location);
                            bSuccess = true;

                        }
                        catch (TimeoutException)
                        {
                            // Code to check for the port not being there is clumsy, 
                            // however the C# SDK for the device has a different timeout than this application, and hence by the time this timeout occurs the device has also errored
                            if ((eventHandler != null) && (attempts >= 2))
                            {
                                // Only on the third timeout, and only when a handler is
                                // subscribed, is the device marked disconnected and the event
                                // raised.
                                Connected = false;
                                // Apparently there is no acknowledgement back when you switch off E, i.e. the power supply is  switched off
                                // So find fail every 10 seconds sending E=0 and checking for errors, 
                                // and therefore if a 'pass' has not been detected this will be detected on a timeout
                                // This will take effect when the laser is switched off. The power supply is still connected to the network 
                                // at this point however.
                                eventHandler(this, new EventArgs());
                            }



                        }
                        catch (Exception)
                        {
                        }

                        attempts++;
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                }
            }

            lines = reading;
            return bSuccess;
        }

        /// <summary>
        /// Writes a single character to the port. Mainly used for testing purposes.
        /// </summary>
        /// <param name="ch">Byte / character to write</param>
        public void WriteByte(char ch)
        {
            // A one-character array; with delayBetweenBytes set, that character is written and
            // followed by the delay.
            char[] chArray = new char[1];
            chArray[0] = ch;
            if (delayBetweenBytes != 0)
            {
                foreach (char chsend in chArray)
                {
                    laserPort.Write(chsend.ToString());
                    Thread.Sleep(delayBetweenBytes);

                }
            }
            else
                laserPort.Write(chArray, 0, 1);

        }

        /// <summary>
        /// Writes string to the port. Mainly used for testing purposes.
        /// </summary>
        /// <param name="text">Text to write</param>
        public void WriteLine(string text)
        {
            if (IsOpen)
            {
                if (delayBetweenBytes != 0)
                {
                    // With a per-byte delay set, text and terminator are written in one Write
                    // call; the delay itself is not applied here.
                    laserPort.Write(text + this.laserPort.NewLine);
                }
                else
                    laserPort.WriteLine(text);

            }
        }

        /// <summary>
        /// Reads the a new line from the laser. Mainly used for testing purposes.
        /// </summary>
        /// <returns></returns>
        public string ReadLine()
        {
            // Blocks until NewLine arrives or ReadTimeout elapses, and then throws
            // TimeoutException.
            return laserPort.ReadLine();
        }

        /// <summary>
        /// Read the next byte from the device
        /// </summary>
        /// <returns></returns>
        public int ReadByte()
        {
            return laserPort.ReadByte();

        }

        /// <summary>
        /// Gets a string value from the given query
        /// </summary>
        /// <param name="function">
        /// The comms string to pass to Get String a typical example   "SYS:DET:VALUE:ACTUAL?"  gets a string which the system decription of the device. 
        /// </param>
        /// <param name="param">
        /// Return value contains the returned string value
        /// </param>
        /// <returns>
        /// Boolean value is returned indicating if the query were successful or not
        /// </returns>
        public override bool GetParam(string function, out string param)
        {
            return Transaction(function, out param);
        }

        /// <summary>
        /// Gets an integer value from the set parameters
        /// </summary>
        /// <param name="function">
        /// The comms string to pass to Get integer Param. A typical example is "READ:SYS:WORK:TIME?" which gets the time parameter which indicates how many seconds the device has been operating for
        /// </param>
        /// <param name="param">
        /// Return value contains the returned integer value
        /// </param>
        /// <returns>
        /// Boolean value is returned indicating if the query were successful or not
        /// </returns>
        public override bool GetParam(string function, out int param)
        {
            param = 0;

            bool bRtn = false;

            string tmpString;

            bRtn = Transaction(function, out tmpString);
            if (bRtn)
            {
                try
                {
                    // "0" is handled before the parse so a zero reading always succeeds whatever
                    // MyInt32.TryParse does with it.
                    if (tmpString == "0")
                    {
                        param = 0;
                        bRtn = true;
                    }
                    else if (tmpString != "")
                        bRtn = MyInt32.TryParse(tmpString, out param);
                    else
                        bRtn = false;

                }
                catch (FormatException)
                {
                    bRtn = false;
                }
                catch (OverflowException)
                {
                    bRtn = false;
                }
                catch (ArgumentNullException)
                {
                    bRtn = false;
                }
            }

            return bRtn;
        }

        /// <summary>
        /// Gets a float value from the set parameters table
        /// </summary>
        /// <param name="query">The comms string to pass to Get float value. A typical example   
        /// "READ:SYS:WORK:TEMP:HEAD?" which returns a float value representing the temperature measurement of the heat sink. 
        /// </param>
        /// <param name="param">
        /// Return value contains the returned float value
        /// </param>
        /// <returns>
        /// Boolean value is returned indicating if the query were successful or not
        /// </returns>
        public override bool GetParam(string query, out float param)
        {
            param = 0;

            bool bRtn = false;

            string tmpString;

            bRtn = Transaction(query, out tmpString);
            if (bRtn)
            {
                try
                {
                    // An empty reply counts as failure rather than zero.
                    if (tmpString != "")
                        bRtn = MyFloat.TryParse(tmpString, out param);
                    else
                        bRtn = false;

                }
                catch (OverflowException)
                {
                    bRtn = false;
                }
                catch (ArgumentNullException)
                {
                    bRtn = false;
                }
            }

            return bRtn;
        }

        /// <summary>
        /// Returns a dictionary list indicating the options available for setting via the set parameter, and what the current values are
        /// </summary>
        /// <param name="query">Query to send the device</param>
        /// <param name="param">Return value contains the returned value</param>
        /// <returns>True if the query was successful</returns>
        public bool GetParam(string query, out Dictionary<string, ParamLineSplit> param)
        {
            param = new Dictionary<string, ParamLineSplit>();

            string params_string = string.Empty;
            bool bRtn = false;

            if (IsOpen && Connected)
            {
                if (RawTransaction(query, out params_string))
                {
                    // Lines are split on CR and any leading LF is trimmed, so both CR LF and bare
                    // CR endings give the same lines.
                    string[] arr = (params_string.Split('\r'));

                    // trim the new lines not required however
                    for (int i = 0; i < arr.Length; i++)
                        arr[i] = arr[i].TrimStart('\n');
                    int count = 0;
                    string[] fields;

                    foreach (string paramAll in arr)
                    {
                        // count is compared before it is incremented: the first four lines are
                        // skipped as header, and the last two are left out as footer.
                        if ((count++ > 3) && (count < arr.Length - 2))
                        {

                            fields = (paramAll.Split('\t'));

                            // Rows need at least five tab fields: name, writable marker,
                            // description, range and value.
                            if (fields.Length >= 5)
                            {
                                fields[0] = fields[0].TrimEnd(' ');
                                fields[1] = fields[1].TrimEnd(' ');
                                // The first row seen for a name is kept; later duplicates and rows
                                // with an empty name are dropped.
                                if ((!param.ContainsKey(fields[0])) && (fields[0] != string.Empty))
                                {

                                    // only add if there is no duplicate. sometimes there are duplicates, for instance with read only and 
                                    // read and write lines
                                    ParamLineSplit paramLineSplit = new ParamLineSplit();
                                    // An empty second field means the parameter is read-only.
                                    paramLineSplit.ReadOnly = (fields[1] == "") ? true : false;
                                    paramLineSplit.Description = fields[2];
                                    paramLineSplit.Range = fields[3];
                                    paramLineSplit.ActualValue = fields[4];

                                    param.Add(fields[0], paramLineSplit);
                                }
                            }
                        }
                    }
                    // A successful transaction returns true even when no rows parsed, leaving the
                    // dictionary empty.
                    bRtn = true;
                }
            }
            return bRtn;
        }

        /// <summary>
        /// Sends a command to the laser
        /// </summary>
        /// <param name="command">Command string to send. Example syntax for string is SYS:PROMPT=TRUE. 
        /// NOTE That this should not be confused with the query string syntax which goes something like   READ:SYS:WORK:OP:HOUR?
        /// </param>
        /// <returns>Boolean value is returned indicating if the command was sent or not.</returns>
        public override bool SendCommand(string command)
        {
            // True only means WriteLine did not throw; nothing is sent, and false is returned,
            // when the port is not open. No reply is checked.
            bool bRtn = IsOpen;
            try
            {
                WriteLine(command);
            }
            catch (Exception)
            {
                bRtn = false;
            }
            return bRtn;
        }

        /// <summary>
        /// Swtiches either the normal laser or Seed direct mode laser into boot loader mode or back onto standard execution mode.
        /// Normal boot loader mode is for the Talisker lasers.
        /// </summary>
        /// <param name="BootLoaderOn">
        /// Determines if the device should be switched into boot loader mode or out, true =  switch into boot loader, false = switch out of boot loader</param>
        /// <returns>Returns a boolean value indiciating whether the device was successfully put into boot loader mode or not</returns>
        public bool SwitchBootLoader(bool BootLoaderOn)
        {
            int Timeout = 250;
            // 20 s is allowed for the firmware to restart from the boot loader before the prompt
            // is checked.
            int ToregainTimeout = 20000;
            string outcome = string.Empty;
            bool result = false;

            if (eventLogOk)
            {
                theEventLog.WriteEntry("TaliskerCompactPort. SwitchBootLoader. Attempting to switch bootloading mode: " + (BootLoaderOn ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }

            try
            {
                // Clears the input buffer so the prompt check below sees only these replies.
                outcome = laserPort.ReadExisting();
                //turn off seed bootload
                WriteLine("SYS:DL=0");
                Thread.Sleep(Timeout);
                WriteLine("SEEDER:DIRECT=0");
                Thread.Sleep(Timeout);
                WriteLine("?SYS:SV");
                Thread.Sleep(Timeout);
                
                outcome = laserPort.ReadExisting();

                // currently in boot loader
                if (outcome.Contains("BTL>"))
                {
                    // If the laser is already in the requested mode, that counts as success and
                    // nothing more is sent.
                    if (BootLoaderOn)
                    {
                        result = true;
                    }
                    // switch out of boot loader mode
                    else
                    {
                        WriteLine("RUN=1");
                        Thread.Sleep(ToregainTimeout);

                        outcome = laserPort.ReadExisting();
                        result = outcome.Contains("RAPIDNX>");
                    }
                }
                // not boot loader mode
                else if (outcome.Contains("RAPIDNX>"))
                {
                    if (BootLoaderOn)
                    {
                        // Boot-loader mode needs service access first; the login and the mode
                        // command must be sent in this order.
                        WriteLine("SYS:ACCESS=SERVICE");
                        Thread.Sleep(Timeout);

                        WriteLine("COMPACTSERVICE");
                        Thread.Sleep(Timeout);

                        WriteLine("SYS:BTLMODE=1");
                        Thread.Sleep(Timeout);

                        WriteLine("?SYS:SV");
                        Thread.Sleep(Timeout);

                        outcome = laserPort.ReadExisting();
                        result = outcome.Contains("BTL>");
                    }
                    else
                    {
                        result = true;
                    }
                }

                
            }
            catch (TimeoutException)
            {
                // ReadExisting and Write can time out; here that is treated as a lost device and
                // the disconnection event is raised.
                Connected = false;
                if (eventHandler != null)
                {
                    eventHandler(this, new EventArgs());
                }
            }

            if (!result && eventLogOk)
            {
                theEventLog.WriteEntry("TaliskerCompactPort. SwitchBootLoader. Failed attempting to switch bootloading mode: " + (BootLoaderOn ? "On" : "Off") + ".\r\nLast reply was:" + outcome, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
            }

            return result;
        }

        /// <summary>
        /// Swtiches the seeder laser into boot loader mode or back onto standard seed direct mode.
        /// Normal boot loader mode is for the Lightning lasers.
        /// </summary>
        /// <param name="SeedBootloaderOn">
        /// Determines if the device should be switched into boot loader mode or out, true =  switch into boot loader, false = switch out of boot loader</param>
        /// <returns>Returns a boolean value indiciating whether the device was successfully put into boot loader mode or not</returns>
        public bool SwitchSeedBootLoader(bool SeedBootloaderOn)
        {
            int Timeout = 250;
            string outcome = string.Empty;
            bool result = false;

            if (eventLogOk)
            {
                theEventLog.WriteEntry("TaliskerCompactPort. SwitchSeedBootLoader. Attempting to switch bootloading mode: " + (SeedBootloaderOn ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }

            try
            {

                // Switching off needs no check of the laser's state, so the result is always true
                // unless an exception is thrown.
                if (!(SeedBootloaderOn))
                {
                    // Just revert back to direct seeder mode
                    laserPort.WriteLine("SEEDER:DIRECT=0");
                    Thread.Sleep(Timeout);
                    result = true;
                }
                else
                {
                    // Seed boot loading is attempted only when the access level read back contains
                    // "SERVICE"; otherwise the result stays false.
                    laserPort.WriteLine("?SYS:ACCESS");
                    Thread.Sleep(Timeout);


                    outcome = laserPort.ReadExisting();

                    // if service mode
                    if (outcome.ToUpper().Contains("SERVICE"))
                    {
                        laserPort.WriteLine("SEEDER:DIRECT=1");
                        Thread.Sleep(Timeout);

                        outcome = laserPort.ReadExisting();

                        if (outcome.ToUpper().Contains("SEED DIRECT MODE START"))
                        {
                            // An empty line checks that the seeder answers; success depends only
                            // on getting some reply, before the boot-loader commands below.
                            laserPort.WriteLine("");
                            Thread.Sleep(Timeout);
                            outcome = laserPort.ReadExisting();
                            // success when there is a reply
                            if (outcome != "")
                            {
                                result = true;
                            }
                            WriteLine("SYS:ACCESS=SERVICE");
                            Thread.Sleep(Timeout);

                            WriteLine("COMPACTSERVICE");
                            Thread.Sleep(Timeout);

                            laserPort.WriteLine("\r\n");
                            Thread.Sleep(Timeout);

                            laserPort.WriteLine("SYS:BTLMODE=1");
                            Thread.Sleep(Timeout);
                        }
                    }

                }
            }
            catch (TimeoutException)
            {
                Connected = false;
                if (eventHandler != null)
                {
                    eventHandler(this, new EventArgs());
                }
            }

            if (!result && eventLogOk)
            {
                theEventLog.WriteEntry("TaliskerCompactPort. SwitchSeedBootLoader. Failed attempting to switch bootloading mode: " + (SeedBootloaderOn ? "On" : "Off") + ".\r\nLast reply was:" + outcome, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);

            }

            return result;

        }

        /// <summary>
        /// Gets the mutex, to prevent multiple attempts to access the serial port
        /// </summary>
        /// <returns>Boolean value true if the mutex was able to be obtained, false if timing out</returns>
        public bool GetMutex()
        {
            // Waits up to 2 s; a true result must be matched by ReleaseMutex on the same thread,
            // because Mutex is owned by a thread.
            return mutex.WaitOne(2000, false);
        }

        /// <summary>
        /// Releases the mutex to allow serial port access to laser
        /// </summary>
        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }

    }
}
