using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace CommsLibrary
{
    /// <summary>
    /// Class derived from the Device.cs base class.  The MacallanPort is used to communicate with the Chameleon Integra fs.
    /// It communicates via an RS232 serial link using the DotNet SerialPort class.
    /// </summary>
    public class MacallanPort : Device, ISerial
    {
        #region Constants

        /// <summary>
        /// ETX ends a reply; RawTransaction keeps reading lines until the buffer contains it, then
        /// strips it from the end.
        /// </summary>
        private const string ETX = "\x03";

        // basicSerialTimeout is used to the set the port's ReadTimeout and WriteTimeout properties
        // these determine the maximum time to wait for a write transaction to the Laser and for a response outside RawTransaction.
        private const int basicSerialTimeout = 2000;

        // rawTransactionTimeout is used for making queries.  
        // Sometimes queries need to wait until the laser has finished an internal operation before it sends a response.
        // One example is the response to the &TUNP? (query Tuning Progress) query.  The laser will not respond until it has finished the tuning task.
        // As that may take some time, the "raw transaction" method uses it's own timeout which is kept relatively long.  
        private const int rawTransactionTimeout = 20000;

        private const string GROUSE_ACCESS = "SERVICE_PASSWORD";
        /// <summary>
        /// Open and SwitchBootLoader match the reply against this prompt and the Macallan one;
        /// whichever is found becomes PromptText.
        /// </summary>
        private const string GROUSE_PROMPT = "GROUSE>";
        private const string MACALLAN_PROMPT = "CHAMELEON>";
        #endregion


        #region Variables

        private SerialPort laserPort;
        private int originalBaudrate;

        // DisconnectionEvent notification is used to inform the client that the Laser has terminated the connection and the MacallanPort object has closed the serialport.
        public event DisconnectionEventSignature DisconnectionEvent;

        /// <summary>
        /// Stored for callers only; no method shown here waits on this value between queries.
        /// </summary>
        private int minTimeBetweenQueries;

        /// <summary>
        /// Zero until Open succeeds, after which it is 50 ms; any non-zero value makes WriteByte
        /// sleep after each character.
        /// </summary>
        private int delayBetweenBytes;
        #endregion


        #region Disconnection event handlers and arguments
        /// <summary>
        /// Event handler.  Raised when the MacallanPort object detects that it has been disconnected from 
        /// the Laser.
        /// </summary>
        public class DisconnectionEventArgs : EventArgs
        {
            public string DisconnectionMessage;

            /// <summary>
            /// Disconnection event handler constructor.
            /// </summary>
            /// <param name="message">Information about the cause of the disconnection. This is usually 
            /// a C#/.NET message property.</param>
            public DisconnectionEventArgs(string message)
            {
                DisconnectionMessage = message;
            }
        }

        /// <summary>
        /// Delegate for the Disconnection event handler.
        /// </summary>
        /// <param name="sender">Object that raised the event. This is the MacallanPort object in 
        /// this case.</param>
        /// <param name="args">Holds the message text.</param>
        public delegate void DisconnectionEventSignature(object sender, DisconnectionEventArgs args);
        #endregion


        #region Properties
        public int MinTimeBetweenQueries
        {
            get { return minTimeBetweenQueries; }
            set { minTimeBetweenQueries = value; }
        }

        public int DelayBetweenBytes
        {
            get { return delayBetweenBytes; }
        }

        public string PromptText
        {
            get { return promptText; }
        }

        public string PortName
        {
            get { return laserPort.PortName; }
            set
            {
                // The name can only change while the port is closed; a set on an open port is
                // ignored without an error.
                if (!laserPort.IsOpen)
                {
                    laserPort.PortName = value;
                }
            }
        }

        public int BaudRate
        {
            get { return laserPort.BaudRate; }
            set
            {
                // An open port is closed, given the new rate and reopened after a 200 ms pause. A
                // failed reopen is swallowed, so the port can be left closed, as IsOpen then shows.
                if (this.IsOpen)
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
                {
                    laserPort.BaudRate = value;
                }
            }
        }
        public Parity Parity
        {
            get { return laserPort.Parity; }
            set { laserPort.Parity = value; }
        }

        public StopBits StopBits
        {
            get { return laserPort.StopBits; }
            set { laserPort.StopBits = value; }
        }

        public int DataBits
        {
            get { return laserPort.DataBits; }
            set { laserPort.DataBits = value; }
        }

        #endregion

        private EventLog theEventLog = new EventLog();
        private bool eventLogOK = true;
        #region Constructor and initializer
        /// Constructor for the MacallanPort class.  A portName can be passed to it, but this is not mandatory. Can be changed using the PortName property.
        /// It initializes an instance of a SerialPort object which is used for communication with the Laser using the RS232 serial port layer.
        public MacallanPort(string portName)
        {
            this.TypeOfDevice = DeviceType.Laser;
            this.DeviceInstance = 0;

            laserPort = new SerialPort();
            laserPort.PortName = portName;
            laserPort.NewLine = "\r\n";
            laserPort.ReadTimeout = basicSerialTimeout;
            laserPort.WriteTimeout = basicSerialTimeout;
            theEventLog.Source = "CoherentGLAEventSource";
        }
        #endregion

        // Public Methods

        #region Open and Close the comms port and object
        // Opens and configures the serial port object which communicates with the Laser using RS232 serial data
        public override void Open()
        {
            int retryCount = 0;
            bool ok = false;
            // IsOpen is refreshed from the real port so the retry loop knows whether it must close
            // the port first.
            IsOpen = laserPort.IsOpen;

            try
            {
                try
                {
                    Process proc = Process.GetCurrentProcess();
                    // The id is also passed as the event id, so the entry is written only when the
                    // id falls in this range. Otherwise event logging is turned off for the
                    // object.
                    if (proc.Id > 0 && proc.Id < 65535)
                    {
                        theEventLog.WriteEntry("Opening MacAllanPort object.", EventLogEntryType.Information, proc.Id);
                    }
                    else
                    {
                        eventLogOK = false;
                    }
                }
                catch (System.Security.SecurityException)
                {
                    eventLogOK = false;
                }
            }
            finally
            {
                // The connection loop runs in the finally block, so it still runs if the event-log
                // probe throws something other than SecurityException.
                Connected = false;  // Laser is not connected until we can confirm that we can talk to it
                originalBaudrate = 0;
                // At most two attempts are made: retryCount is tested and then incremented, so it
                // passes at 0 and 1.
                while (!ok && retryCount++ < 2)
                {
                    if (IsOpen)
                    {
                        laserPort.Close();
                    }
                    Thread.Sleep(200);
                    try// open the port and configure communications
                    {
                        laserPort.Open();
                    }
                    catch (Exception ex)
                    {
                        if (eventLogOK)
                        {
                            theEventLog.WriteEntry("ChameleonPort. Open. Failed to open " + PortName + " at " + BaudRate + ".\r\n\r\nThe message was: \r\n" + ex.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                        }
                        IsOpen = laserPort.IsOpen;
                    }

                    if (laserPort.IsOpen)
                    {
                        try
                        {
                            // Stale input is drained so that only replies to the handshake are
                            // seen below.
                            laserPort.ReadExisting();

                            laserPort.WriteLine("EOT=1");
                            Thread.Sleep(100);
                            // Set before the prompt is confirmed, so it stays at 50 even when the
                            // handshake fails.
                            delayBetweenBytes = 50;

                            //Determine model type
                            laserPort.WriteLine("PROMPT=1");
                            Thread.Sleep(100);
                            laserPort.ReadExisting();
                            laserPort.WriteLine("E=1");
                            Thread.Sleep(100);
                            promptText = laserPort.ReadExisting();

                            // A reply that holds neither prompt counts as a failed attempt, and
                            // the loop retries.
                            if (promptText.Contains(MACALLAN_PROMPT))
                            {
                                promptText = MACALLAN_PROMPT;
                                ok = true;
                            }
                            else if (promptText.Contains(GROUSE_PROMPT))
                            {
                                promptText = GROUSE_PROMPT;
                                ok = true;
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (eventLogOK)
                            {
                                theEventLog.WriteEntry("ChameleonPort. Open. Failed trying to read the command prompt from laser.\r\nThe last string read was:" + promptText + "\r\nThe message was: \r\n" + ex.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                            }
                            Console.WriteLine(ex.ToString());
                        }
                    }
                }
                if (ok)
                {
                    // The prompt is turned off again so that it does not appear in later query
                    // replies.
                    laserPort.WriteLine("PROMPT=0");//Remove prompt
                    Thread.Sleep(100);
                    laserPort.ReadExisting();
                    this.Connected = true;
                    IsOpen = laserPort.IsOpen;
                    // Recorded so that Close can restore this rate if it is changed later. It
                    // stays 0 when the connection fails.
                    originalBaudrate = BaudRate;
                }
                else
                {
                    if (eventLogOK)
                    {
                        theEventLog.WriteEntry("ChameleonPort. Open. Failed attempting to connect to laser.\r\nPortName=" + PortName + "\r\nBaudRate=" + BaudRate + "\r\nThe last string read was:" + promptText + "\r\n", EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                    }
                    this.Connected = false;
                }
            }
        }// end Open

        // Close releases the Serial port and ensures that the Laser is in a Connected and ready state for the next port
        // that tries to connect with it.
        public override void Close()
        {
            bool lockTaken = false;
            try
            {
                // The same lock as RawTransaction, so the port is not closed in the middle of a
                // transaction.
                Monitor.Enter(readOnlyObject, ref lockTaken);
                // A NewLine of ";" skips the restore handshake. The constructor always sets
                // "\r\n".
                if (this.Connected && laserPort.NewLine != ";")
                {
                    try
                    {
                        laserPort.WriteLine("E=1");  //Local echo off
                        Thread.Sleep(50);
                        laserPort.ReadExisting();
                        // The prompt is turned back on so the next client sees the laser as Open
                        // expects to find it.
                        laserPort.WriteLine("PROMPT=1");  //Prompt on
                        //restore baud to original if estabilished as bootloader does not
                        //remember changed baud. Reversed the if() expression to ensure a
                        //restore to expected baudrate otherwise.
                        if (originalBaudrate != BaudRate)
                        {
                            laserPort.WriteLine("B=" + originalBaudrate);
                            BaudRate = originalBaudrate;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        this.Connected = false;
                        IsOpen = laserPort.IsOpen;
                    }
                }
                // Connected is cleared even when the restore handshake fails.
                Connected = false;

                if (laserPort.IsOpen)
                {
                    IsOpen = false;
                    laserPort.Close();
                    Thread.Sleep(200);
                    if (this.DisconnectionEvent != null)
                    {
                        // Raised only when the port was actually open, so repeated Close calls
                        // notify once.
                        this.DisconnectionEvent(this, new DisconnectionEventArgs("Port closed"));
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(readOnlyObject);
                }
            }
        }// end Close()
        #endregion

        #region Simple queries of the laser using the Transaction and RawTransaction, GetParam methods

        /// <summary>
        /// Sends a query or instruction through RawTransaction and returns its reply.
        /// </summary>
        public bool Transaction(string cmd, out string reply)
        {
            return RawTransaction(cmd, out reply);
        }// end Transaction()

        /// <summary>
        /// Writes a query or a simple instruction to the Chameleon Integra fs and senses the Chameleon's response.  It blocks the calling thread until the response is received or a timeout occurs.
        /// This method is the one on which all of the others depend.
        /// </summary>
        /// <param name="query">Query or simple instruction to be sent to the Chameleon Integra fs.</param>
        /// <param name="lines">Lines of text obtained from the Laser which form the answer to the query.</param>
        /// <returns>Returns true if the Chameleon Integra fs responds in a timely fashion or returns success for a simple instruction.</returns>
        public bool RawTransaction(string query, out string lines)
        {
            int retryCount = 0;
            string rawBuffer = string.Empty;
            bool success = false;
            Stopwatch sw = new Stopwatch(); // to measure time between baudrate tests
            DateTime startTime;
            if (this.IsOpen && this.Connected)
            {
                // Up to four tries are made, with retryCount running from 0 to 3.
                while (!success && retryCount <= 3)
                {
                    startTime = DateTime.Now;
                    int replyLength = 0;
                    bool lockTaken = false;
                    try
                    {
                        // The lock is taken for each try, so other threads can use the port
                        // between retries.
                        Monitor.Enter(readOnlyObject, ref lockTaken);
                        try
                        {
                            // Leftover input and the text of a failed try are dropped so that the
                            // reply is matched only to this query.
                            rawBuffer = string.Empty;
                            laserPort.DiscardInBuffer();

                            startTime = DateTime.Now;
                            laserPort.WriteLine(query);
                            this.LastQuery = DateTime.Now;
                            sw.Restart();

                            // no terminating char - loop until timeout - ETX char is usually included on the last line from the laser
                            // Each line may take the rest of the query's time, which can be longer than
                            // the port's own read timeout.
                            while (!rawBuffer.Contains(ETX) && sw.ElapsedMilliseconds < rawTransactionTimeout)
                            {
                                laserPort.ReadTimeout = rawTransactionTimeout - (int)sw.ElapsedMilliseconds;
                                rawBuffer += laserPort.ReadLine() + "\r\n";
                            }
                            laserPort.ReadTimeout = basicSerialTimeout;
                            // Used only in the log message.
                            replyLength = rawBuffer.Length;
                            sw.Stop();
                            // When ETX never arrives, the loop ends on elapsed time and the try is
                            // treated as failed.
                            if (sw.ElapsedMilliseconds >= rawTransactionTimeout)
                            {
                                throw new TimeoutException();
                            }

                            // The echoed query is removed. If the echo is found later in the
                            // buffer, everything before it is dropped first; otherwise the first
                            // query-length characters are cut.
                            if (rawBuffer.StartsWith(query))
                            {
                                rawBuffer = rawBuffer.Remove(0, query.Length);
                            }
                            else
                            {
                                int idx = rawBuffer.IndexOf(query, 0);
                                if (idx != -1)
                                {
                                    rawBuffer = rawBuffer.Remove(0, idx);
                                }
                                // This also runs when no echo is found, so the first query-length
                                // characters are dropped anyway. For example, a query of 4
                                // characters and a buffer of 10 leaves 6.
                                if (rawBuffer.Length > query.Length)
                                {
                                    rawBuffer = rawBuffer.Remove(0, query.Length);
                                }
                            }
                            // Trailing CR/LF is trimmed first, because the ETX sits before the
                            // final line break.
                            rawBuffer = rawBuffer.TrimEnd('\r', '\n');
                            rawBuffer = rawBuffer.TrimEnd('\x03');
                            // Leading tabs are removed so that value replies parse cleanly.
                            rawBuffer = rawBuffer.TrimStart('\t');

                            LastReply = DateTime.Now;
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            laserPort.ReadTimeout = basicSerialTimeout;
                            // after 3 tries, try to reset the port
                            TimeSpan deltaT = (DateTime.Now - startTime);
                            // Only the last failed try (retryCount 3) attempts to recover the
                            // session by re-enabling EOT and the prompt, and by re-entering
                            // service access when the laser reports user access.
                            if (retryCount == 3)
                            {
                                try
                                {
                                    laserPort.WriteLine("EOT=1");
                                    laserPort.ReadLine();
                                    laserPort.WriteLine("PROMPT=1");
                                    laserPort.ReadLine();
                                    laserPort.WriteLine("?ACCESS");
                                    string reply = laserPort.ReadLine();
                                    if (reply.Contains("USER"))
                                    {
                                        laserPort.WriteLine("ACCESS=SERVICE");
                                        Thread.Sleep(300);
                                        laserPort.WriteLine("SERVICE_PASSWORD");
                                    }
                                }
                                catch (Exception recoveryEx)
                                {
                                    deltaT = (DateTime.Now - startTime);
                                    if (eventLogOK)
                                    {
                                        theEventLog.WriteEntry("MacallanPort, RawTransaction. Exception occurred."
                                                             + DateTime.Now.ToString("MM/dd/yy H:mm:ss.fff")
                                                             + ", ThreadID="
                                                             + Thread.CurrentThread.ManagedThreadId
                                                             + "\r\n Retry count = "
                                                             + retryCount
                                                             + "\r\n Command="
                                                             + query
                                                             + "\r\n Reply="
                                                             + rawBuffer
                                                             + "\r\n OriginalReplyLength="
                                                             + replyLength
                                                             + "\r\n time="
                                                             + deltaT.TotalMilliseconds.ToString("F0")
                                                             + "ms\r\n Exception message= \r\n\r\n"
                                                             + ex.Message
                                                             , EventLogEntryType.Warning
                                                             , Process.GetCurrentProcess().Id);
                                    }
                                    this.Connected = false;
                                    // The event is raised here only for InvalidOperationException,
                                    // which the port throws when it is closed. Close then raises
                                    // "Port closed" again if the port was still open.
                                    if (recoveryEx is System.InvalidOperationException)
                                    {
                                        if (this.DisconnectionEvent != null)
                                        {
                                            this.DisconnectionEvent(this, new DisconnectionEventArgs("Port closed"));
                                        }
                                    }
                                    // If recovery fails, the port is closed and Connected is
                                    // cleared, so later calls fail at once.
                                    this.Close();
                                }
                            }
                        }
                        retryCount++;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(readOnlyObject);
                        }
                    }
                }// end while
            }// end if (this.IsOpen && this.Connected)
            // After a failure, lines holds whatever raw text the last try had built up, with the
            // echo not stripped.
            lines = rawBuffer;
            return success;
        }// end RawTransaction()

        public void WriteByte( char ch )
        {
            // The array has one element, so the delayed branch writes one character and then
            // sleeps delayBetweenBytes ms.
            char[] bytes = new char[1] { ch };
            if ( delayBetweenBytes == 0 )
            {
                laserPort.Write( bytes, 0, 1 );
            }
            else
            {
                foreach ( char c in bytes )
                {
                    laserPort.Write( c + string.Empty );
                    System.Threading.Thread.Sleep( delayBetweenBytes );
                }
            }
        }

        public void WriteLine( string text )
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter( readOnlyObject, ref lockTaken );
                if ( this.IsOpen )
                {
                    // Both branches send the same text followed by NewLine. The non-zero branch
                    // does not sleep between bytes.
                    if ( delayBetweenBytes == 0 )
                    {
                        laserPort.WriteLine( text );
                    }
                    else
                    {
                        laserPort.Write( text + laserPort.NewLine );
                    }
                }
            }
            finally
            {
                if ( lockTaken )
                {
                    Monitor.Exit( readOnlyObject );
                }
            }
        }

        public string ReadLine()
        {
            return laserPort.ReadLine();
        }

        /// <summary>
        /// Reads one character at a time until NewLine or ReadTimeout. When expectEcho is set,
        /// leading characters that match the command are kept as its echo.
        /// </summary>
        private string ReadLine( string command )
        {
            StringBuilder sb = new StringBuilder();
            char c;
            char lastC = '\0';
            bool done = false;
            DateTime startTime = DateTime.Now;
            TimeSpan timeout;
            bool possibleEcho = expectEcho;

            int echoIndex = 0;

            do
            {
                c = (char)laserPort.ReadChar();

                if ( possibleEcho )
                {
                    // The first character that differs ends echo matching, and that character is
                    // then dropped rather than appended.
                    if ( c == command[echoIndex] )
                    {
                        echoIndex++;
                        sb.Append( c );
                        if ( echoIndex == command.Length )
                        {
                            possibleEcho = false;
                        }
                    }
                    else
                    {
                        possibleEcho = false;
                    }
                }
                else
                {
                    // For a two-character NewLine, the first character is held in lastC until the
                    // next character shows whether it starts a line end.
                    if ( c == laserPort.NewLine[0] )//new line 
                    {
                        if ( laserPort.NewLine.Length == 1 )
                        {
                            done = true;
                        }
                        else if ( lastC != '\0' )//add the unmatched character to the builder
                        {
                            sb.Append( lastC );
                        }
                        lastC = c;
                    }
                    else if ( laserPort.NewLine.Length > 1 && c == laserPort.NewLine[1] )//check if the last character is newline so we are done
                    {
                        if ( lastC == laserPort.NewLine[0] )
                        {
                            done = true;
                        }
                    }
                    else if ( c != ' ' || ( sb.Length != 0 && ( !expectEcho || sb.Length != command.Length ) ) )
                    {
                        sb.Append( c );           //only append if it isn't the first echo character which is space
                    }
                }
                timeout = DateTime.Now - startTime;
            }
            while ( !done && timeout.TotalMilliseconds < laserPort.ReadTimeout );
            return sb.ToString();
        }

        public int ReadByte()
        {
            return laserPort.ReadByte();
        }

        /// <summary>
        /// Performs a query of the Chameleon Integra fs and passes a string value back to the caller.
        /// </summary>
        /// <param name="function">The query must include the enough characters to ensure there's no ambiguity 
        /// between this query and others.</param>
        /// <param name="param">a string that is obtained from the laser in response to the query.</param>
        /// <returns>Returns a boolean value which is true if the method is successful.</returns>
        public override bool GetParam(string function, out string param)
        {
            return this.RawTransaction(function, out param);
        }

        /// <summary>
        /// Performs a query of the Chameleon Integra fs and passes an integer value back to the caller.
        /// </summary>
        /// <param name="function">The query must include the enough characters to ensure there's no ambiguity 
        /// between this query and others.</param>
        /// <param name="param">an integer that is obtained from the laser in response to the query.</param>
        /// <returns>Returns a boolean value which is true if the method is successful.</returns>
        public override bool GetParam(string function, out int param)
        {
            param = 0;
            string s;
            bool success = RawTransaction(function, out s);
            if (success)
            {
                try
                {
                    // A reply of "0" is accepted directly. An empty reply counts as a failure
                    // rather than as zero.
                    if (s == "0")
                    {
                        param = 0;
                        success = true;
                    }
                    else if (s != "")
                    {
                        // TryParse does not throw on bad text, so the catch blocks below are not
                        // reached by parse failures.
                        success = MyInt32.TryParse(s, out param);
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch (FormatException)
                {
                    success = false;
                }
                catch (OverflowException)
                {
                    success = false;
                }
                catch (ArgumentNullException)
                {
                    success = false;
                }
            }// end if (success)
            return success;
        }//end GetParam(string function, out int param)

        /// <summary>
        /// Performs a query of the Chameleon Integra fs and passes a float value back to the caller.
        /// </summary>
        /// <param name="query">The query must include the enough characters to ensure there's no ambiguity 
        /// between this query and others.</param>
        /// <param name="param">an float that is obtained from the laser in response to the query.</param>
        /// <returns>Returns a boolean value which is true if the method is successful.</returns>
        public override bool GetParam(string query, out float param)
        {
            param = 0;
            string s;
            bool success = RawTransaction(query, out s);
            if (success)
            {
                try
                {
                    if (s != "")
                    {
                        // Parsing uses the current culture, so a decimal separator different from
                        // the laser's makes this fail.
                        success = MyFloat.TryParse(s, out param);
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch (OverflowException)
                {
                    success = false;
                }
                catch (ArgumentNullException)
                {
                    success = false;
                }
            }// end if (success)
            return success;
        }//end GetParam(string query, out float param)

        public struct ParamLineSplit
        {
            public string ActualValue;
            public string Range;
            public string Description;
        }

        /// <summary>
        /// Parses a tab-separated table of lines in the form name, value, range and description.
        /// The first occurrence of a name wins and later duplicates are ignored.
        /// </summary>
        public bool GetParam(string query, out Dictionary<string, ParamLineSplit> param)
        {
            param = new Dictionary<string, ParamLineSplit>();
            string data = string.Empty;
            bool success = false;
            if (this.IsOpen && this.Connected && RawTransaction(query, out data))
            {
                Thread.Sleep(10);
                string[] Lines = data.Split(new string[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in Lines)
                {
                    // This condition can never be true, so no line is skipped here.
                    if (line.StartsWith("-") && line.Length == 0) continue;
                    // each line is split into at least 4 strings separated by tab characters
                    string[] subLine = line.Split('\t');
                    // Lines with fewer than four tab-separated fields, such as headers, are left
                    // out.
                    if (subLine.Length >= 4)
                    {
                        subLine[0] = subLine[0].TrimEnd(' ');
                        // The key has trailing spaces removed. An empty name is skipped.
                        if (!param.ContainsKey(subLine[0]) && subLine[0] != string.Empty)
                        {
                            ParamLineSplit pls = new ParamLineSplit();  //create a new ParamLineSplit
                            pls.ActualValue = subLine[1];
                            pls.Range = subLine[2];
                            pls.Description = subLine[3];
                            param.Add(subLine[0], pls);
                        }
                    }
                }
                // Returns true even when no line parsed, giving an empty dictionary.
                success = true;
            }// end if (this.IsOpen 
            return success;
        }

        public override bool SendCommand(string command)
        {
            bool writeSucceeded = true;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(readOnlyObject, ref lockTaken);
                try
                {
                    // When the port is not open and connected, nothing is written and false is
                    // returned.
                    if (this.IsOpen && this.Connected)
                    {
                        laserPort.WriteLine(command);
                    }
                    else
                    {
                        writeSucceeded = false;
                    }
                }
                catch (Exception)
                {
                    writeSucceeded = false;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(readOnlyObject);
                }
            }
            return writeSucceeded;
        }// end SendCommand

        public bool SwitchBootLoader(bool BootLoaderOn)
        {
            // shortWait is the settle delay in ms after each command. longWait is the wait for the
            // laser to restart: 4000 ms, or 9000 ms after BOOT=1.
            int shortWait = 300;
            int longWait = 4000;
            string replyData = string.Empty;
            bool success = false;
            if (eventLogOK)
            {
                theEventLog.WriteEntry("MacAllanPort. SwitchBootLoader. Attempting to switch bootloading mode: " + (BootLoaderOn ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id);
            }
            try
            {
                if (laserPort.IsOpen)
                {
                    replyData = laserPort.ReadExisting();
                    // DL=0 and SEED:DIRECT=0 come first, then the prompt is enabled so that the
                    // ?SV reply shows which prompt is active.
                    laserPort.WriteLine("DL=0");
                    Thread.Sleep(shortWait);
                    laserPort.WriteLine("SEED:DIRECT=0");
                    Thread.Sleep(shortWait);
                    laserPort.WriteLine("PROMPT=1");
                    Thread.Sleep(shortWait);
                    laserPort.WriteLine("?SV");
                    Thread.Sleep(shortWait);
                    replyData = laserPort.ReadExisting();
                    // A BTL> prompt means the laser is already in the bootloader. Switching off
                    // sends RUN=1 and then confirms a normal prompt.
                    if (replyData.Contains("BTL>"))
                    {//BTL>
                        if (BootLoaderOn)
                        {
                            success = true;
                        }
                        else
                        {
                            laserPort.WriteLine("RUN=1");
                            Thread.Sleep(longWait);
                            laserPort.WriteLine("");
                            Thread.Sleep(shortWait);
                            replyData = laserPort.ReadExisting();
                            //check prompt
                            laserPort.WriteLine("");
                            Thread.Sleep(shortWait);
                            promptText = laserPort.ReadExisting();
                            if (promptText.Contains(MACALLAN_PROMPT))
                            {
                                promptText = MACALLAN_PROMPT;
                                success = true;
                            }
                            else if (promptText.Contains(GROUSE_PROMPT))
                            {
                                promptText = GROUSE_PROMPT;
                                success = true;
                            }
                        }
                    }
                    else// BTL> not found
                    {
                        // From normal firmware, the prompt decides the path. Under the Grouse
                        // prompt, service access and BOOT=1 are sent, then the code waits for a
                        // restart. Otherwise it only logs in to service.
                        if (BootLoaderOn)
                        {
                            if (replyData.Contains(GROUSE_PROMPT))
                            {
                                laserPort.WriteLine("ACCESS=SERVICE_PASSWORD");
                                Thread.Sleep(shortWait);
                                laserPort.WriteLine("BOOT=1");
                                Thread.Sleep(longWait + 5000);
                            }
                            else
                            {
                                laserPort.WriteLine("ACCESS=SERVICE");
                                Thread.Sleep(shortWait);
                                laserPort.WriteLine("SERVICE_PASSWORD");
                            }
                            laserPort.WriteLine("");
                            Thread.Sleep(shortWait);
                            laserPort.WriteLine("BTLMODE=1");
                            Thread.Sleep(shortWait);
                            laserPort.WriteLine("?SV");
                            Thread.Sleep(shortWait);
                            replyData = laserPort.ReadExisting();
                            // Success depends on the BTL> prompt, but ERASE=1 is sent whatever the
                            // result.
                            success = (replyData.Contains("BTL>"));
                            laserPort.WriteLine("ERASE=1");
                        }
                        else
                        {
                            success = true;// the laser is not switched into bootloader
                        }
                    }
                    // Sent on every path while the port is open, including after a failed switch.
                    laserPort.WriteLine("PROMPT=0");
                }
            }
            catch (TimeoutException e)
            {
                Connected = false;
                if (DisconnectionEvent != null)
                {
                    DisconnectionEvent(this, new DisconnectionEventArgs(e.Message));
                }
            }
            if (!success && eventLogOK)
            {
                theEventLog.WriteEntry("MacAllanPort. SwitchBootLoader. Failed attempting to switch bootloading mode: " + (BootLoaderOn ? "On" : "Off") + ".\r\nLast reply was:" + replyData, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
            }
            return success;
        }

        public bool SwitchSeedBootLoader(bool SeedBootloaderOn)
        {
            int shortWait = 250;

            string replyData = string.Empty;
            bool success = false;
            if (eventLogOK)
            {
                theEventLog.WriteEntry("MacAllanPort. SwitchSeedBootLoader. Attempting to switch bootloading mode: " + (SeedBootloaderOn ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id);
            }
            try
            {
                // Turning off only sends PUMP:DIRECT=0 and reports success without checking any
                // reply.
                if (!SeedBootloaderOn)  // disable Pump Direct mode (restart the laser)
                {
                    laserPort.WriteLine("PUMP:DIRECT=0");
                    Thread.Sleep(shortWait);
                    success = true;
                }
                else  // enable Pump direct mode
                {
                    laserPort.WriteLine("PUMP:DIRECT=1");
                    Thread.Sleep(shortWait);
                    replyData = laserPort.ReadExisting();
                    // The case-insensitive match lets the laser's casing of the confirmation vary.
                    if (replyData.ToUpper().Contains("PUMP DIRECT MODE START"))
                    {
                        laserPort.WriteLine("ACCESS=SERVICE_PASSWORD");
                        Thread.Sleep(shortWait);
                        laserPort.WriteLine("\r\n");
                        Thread.Sleep(shortWait);
                        laserPort.WriteLine("BOOT=1");
                        Thread.Sleep(4000);

                        laserPort.WriteLine("BTLMODE=1");
                        Thread.Sleep(shortWait);
                        laserPort.WriteLine("?HELP");
                        Thread.Sleep(shortWait);
                        replyData = laserPort.ReadExisting();
                        // The erase is sent only after the help text confirms the seed is in its
                        // bootloader.
                        if (replyData.ToUpper().Contains("BOOTLOADER"))
                        {
                            laserPort.WriteLine("BTL:ERASE=1");
                            Thread.Sleep(4000);
                            success = true;
                        }
                    }
                }
            }
            catch (TimeoutException e)
            {
                Connected = false;
                if (DisconnectionEvent != null)
                {
                    DisconnectionEvent(this, new DisconnectionEventArgs(e.Message));
                }
            }
            if (!success)
            {
                if (eventLogOK)
                {
                    theEventLog.WriteEntry("MacAllanPort. SwitchSeedBootLoader. Failed attempting to switch bootloading mode: " + (SeedBootloaderOn ? "On" : "Off") + ".\r\nLast reply was:" + replyData, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                }
                // Every failure tries to leave pump direct mode. This write can throw if the port
                // is closed.
                laserPort.WriteLine("PUMP:DIRECT=0");
            }
            return success;
        }

        #endregion
        private DateTime lastEchoTime = DateTime.Now;
        /// <summary>
        /// Public and read by the private ReadLine(string) to decide whether to strip the echoed
        /// command.
        /// </summary>
        public bool expectEcho = true;

        /// <summary>
        /// Used to prevent overlapping reads and writes to the serial port.
        /// It is used within the RawTransaction and WriteLine methods to ensure that only one thread
        /// can write to the serial port and listen for the response.
        /// </summary>
        private readonly object readOnlyObject = new object();

        string promptText = "";
        readonly System.Threading.Mutex mutex = new Mutex();

        /// <summary>
        /// Waits up to basicSerialTimeout (2000 ms) and returns false on timeout. A Mutex is owned
        /// by a thread, so ReleaseMutex must be called on the same thread.
        /// </summary>
        public bool GetMutex()
        {
            return mutex.WaitOne(basicSerialTimeout, false);
        }

        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }
    }
}
