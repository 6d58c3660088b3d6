using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace CommsLibrary
{
    /// <summary>
    /// Class for Ti Saphire laser plugged into a serial port
    /// </summary>
    public class ChameleonPort : Device, ISerial
    {
        /// <summary>
        /// Transaction uses this to resend the session settings after a failure at most once every
        /// 10 seconds.
        /// </summary>
        private DateTime lastEchoTime = DateTime.Now;

        /// <summary>
        /// When true, a reply counts as success only if it starts with the command text. When
        /// false, any line read counts as success.
        /// </summary>
        public bool expectEcho = true; // someone could set this to false to disable echo (not usually done)

        /// <summary>
        /// Guards the port for WriteLine, baseTransaction and Close. C# lock is reentrant, so Close
        /// and WriteLine can run while baseTransaction already holds it.
        /// </summary>
        private readonly object readOnlyObject = new object();

        /// <summary>
        /// Event to signature disconnection announcements from the laser
        /// </summary>
        /// <param name="message">Message describing why disconnection has occured</param>
        public delegate void DisconnectionEventSignature(object sender, DisconnectionEventArgs args);
        /// <summary>
        /// Event fires if the device becomes unresponsive for any reason
        /// </summary>
        public event DisconnectionEventSignature DisconnectionEvent;
        /// <summary>
        /// Event that can report disconnection of the laser
        /// </summary>
        public class DisconnectionEventArgs : EventArgs
        {
            /// <summary>
            /// Message describing reason for disconnection
            /// </summary>
            public String DisconnectionMessage;
            /// <summary>
            /// Laser disconnection event
            /// </summary>
            /// <param name="message">Message describing reason for disconnection</param>
            public DisconnectionEventArgs(String message) : base() { DisconnectionMessage = message; }
        }
        private const string ETX = "\x03";
        /// <summary>
        /// Read and write timeout in ms. ReadLine throws TimeoutException after this long without a
        /// full line.
        /// </summary>
        private const int basicSerialTimeout = 3000;
        /// <summary>
        /// Starts at 0, so queries are not spaced out until a caller sets this.
        /// </summary>
        private int minTimeBetweenQueries; // In ms
        private const string GROUSE_ACCESS = "CLG5182";
        private const string GROUSE_PROMPT = "GROUSE>";
        private const string MACALLAN_PROMPT = "CHAMELEON>";

        /// <summary>
        /// Stays 0 until Open sets it to 50. WriteByte sleeps this many ms after each character
        /// while it is nonzero.
        /// </summary>
        private int delayBetweenBytes;

        #region Properties

        /// <summary>
        /// Minimum time between queries, in ms
        /// </summary>
        public int MinTimeBetweenQueries
        {
            get { return minTimeBetweenQueries; }
            set { minTimeBetweenQueries = value; }
        }

        /// <summary>
        /// Delay between bytes to stop buffer overflow in device
        /// </summary>
        public int DelayBetweenBytes { get { return delayBetweenBytes; } }

        public String PromptText { get { return promptText; } }
        // object containing serial port
        private SerialPort laserPort;

        /// <summary>
        /// Name of serial port
        /// </summary>
        public string PortName
        {
            get { return laserPort.PortName; }
            set { laserPort.PortName = value;  }
        }

        /// <summary>
        /// Baud rate of serial port
        /// </summary>
        public int BaudRate
        {
            get { return laserPort.BaudRate; }
            set
            {
                // While open, the port is closed, given the new rate, left 200 ms, then reopened.
                // A failed reopen is swallowed; IsOpen then shows that the port is closed.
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
                        // don't pass up exception
                    }
                    IsOpen = laserPort.IsOpen;
                }
                else
                    laserPort.BaudRate = value;
            }
        }

        /// <summary>
        /// Serial port parity
        /// </summary>
        public Parity Parity
        {
            get { return laserPort.Parity; }
            set { laserPort.Parity = value; }
        }

        /// <summary>
        /// Serial port stop bits
        /// </summary>
        public StopBits StopBits
        {
            get { return laserPort.StopBits; }
            set { laserPort.StopBits = value; }
        }

        /// <summary>
        /// Serial port data bit count
        /// </summary>
        public int DataBits
        {
            get { return laserPort.DataBits; }
            set { laserPort.DataBits = value; }
        }

        #endregion

        /// <summary>
        /// The rate at which Open identified the laser, or 0 until then. Close asks the laser to
        /// return to it.
        /// </summary>
        int originalBaudrate;

        /// <summary>
        /// Constructor for laser object
        /// </summary>
        /// <param name="portName">serial port name</param>
        public ChameleonPort(String portName)
        {
            TypeOfDevice = DeviceType.Laser;
            DeviceInstance = 0;

            laserPort = new SerialPort();

            laserPort.PortName = portName;
            // Both the echo read in WriteLine and the reply read in baseTransaction end at this CR
            // LF pair.
            laserPort.NewLine = "\r\n";

            laserPort.ReadTimeout = basicSerialTimeout;
            laserPort.WriteTimeout = basicSerialTimeout;
        }

        string promptText = "";
        /// <summary>
        /// Opens communications with the laser
        /// </summary>
        public override void Open()
        {
            // The scan starts from whatever rate the port already has.
            int newBaudRate = BaudRate;

            int retryCount = 0;
            bool identified = false;
            Connected = false;
            originalBaudrate = 0;
            // The post-increment allows exactly two passes.
            while (!identified && (retryCount++ < 2))
            {
                if (IsOpen)
                    laserPort.Close();
                // Gives the driver time between closing and reopening the port.
                Thread.Sleep(200);
                try
                {
                    laserPort.Open();
                }
                catch (Exception)
                {
                    // don't pass up exception, just continue
                }
                // Test if the port is open
                if (laserPort.IsOpen == true)
                {
                    try
                    {

                        IsOpen = true;
                        // Drops stale input so that only the answers to the commands below are
                        // examined.
                        laserPort.ReadExisting();
                        delayBetweenBytes = 50;

                        // With the prompt on, the text read after E=1 should contain the prompt
                        // string that identifies the laser.
                        WriteLine("PROMPT=1");
                        Thread.Sleep(100);
                        laserPort.ReadExisting();

                        WriteLine("E=1");
                        Thread.Sleep(100);
                        promptText = laserPort.ReadExisting();
                        // The match ignores case, and the stored prompt is normalised to the
                        // constant.
                        if (promptText.ToUpper().Contains(MACALLAN_PROMPT))
                        {
                            promptText = MACALLAN_PROMPT;
                            identified = true;
                        }
                        else
                            // wrong
                            identified = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!identified)
                {	// laser not found, so close port
                    try
                    {
                        laserPort.Close();
                        IsOpen = false;
                    }
                    catch (System.IO.IOException)
                    {
                        // don't worry about failure to close
                    }
                    // Next rate in the cycle 1200, 2400 … 115200, then back to 1200, which the next
                    // pass opens the port at. Any rate outside this list leaves newBaudRate unchanged.
                    switch(newBaudRate)
                    {
                        case 1200:
                            newBaudRate = 2400;
                            break;
                        case 2400:
                            newBaudRate = 4800;
                            break;
                        case 4800:
                            newBaudRate = 9600;
                            break;
                        case 9600:
                            newBaudRate = 19200;
                            break;
                        case 19200:
                            newBaudRate = 38400;
                            break;
                        case 38400:
                            newBaudRate = 57600;
                            break;
                        case 57600:
                            newBaudRate = 115200;
                            break;
                        case 115200:
                            newBaudRate = 1200;
                            break;
                    }
                    laserPort.BaudRate = newBaudRate;
                }
            }
            if (identified)
            {
                // Prompt off, with echo still on from E=1. This is the mode baseTransaction
                // expects: a reply line that starts with the echoed command.
                WriteLine("PROMPT=0");
                Thread.Sleep(100);
                laserPort.ReadExisting();
                WriteLine("SYS:EOT=0");
                Connected = true;
                // Recorded after identification, so Close can restore it if BaudRate is changed
                // later.
                originalBaudrate = BaudRate;
            }
            else
            {
                Connected = false;
                laserPort.Close();
            }
        }

        /// <summary>
        /// Closes the connection to the laser
        /// </summary>
        public override void Close()
        {
            lock (readOnlyObject)
            {
                // The closing handshake is sent only while connected and with a line ending other
                // than ";".
                if (Connected && laserPort.NewLine != ";")
                {
                    try
                    {
                        // Puts echo and prompt back on before the port is released.
                        WriteLine("E=1");
                        Thread.Sleep(50);
                        laserPort.ReadExisting();
                        WriteLine("PROMPT=1");
                        // The B= command goes out at the current rate before the port switches, so
                        // the laser and the port change rate together.
                        if (originalBaudrate != BaudRate)
                        {
                            WriteLine("B=" + originalBaudrate.ToString());
                            BaudRate = originalBaudrate;
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure, connection state is taken from the real port state instead
                        // of being assumed.
                        Console.WriteLine(e.ToString());
                        Connected = false;
                        IsOpen = laserPort.IsOpen;
                    }
                }
                Connected = false;
                if (laserPort.IsOpen)
                {
                    IsOpen = false;
                    laserPort.Close();
                }
            }
        }

        /// <summary>
        /// Runs a transaction on the given serial port
        /// reply is output without the head of the echo, trailing whitespace or ETX
        /// </summary>
        /// <param name="command">Laser command to run</param>
        /// <param name="reply">Resulting text from the transaction</param>
        /// <returns>True, if tranasction completed, false otherwise</returns>
        public bool Transaction(String command, out String reply)
        {
            bool success;
            success = baseTransaction(command, out reply);
            // On failure, and at most once per 10 s, this resends E=1 and PROMPT=0 to restore the
            // echo-without-prompt mode that baseTransaction relies on.
            if(!success)
            {
                TimeSpan ts = DateTime.Now - lastEchoTime;
                if (IsOpen && ts.TotalSeconds > 10.0)
                {
                    try
                    {
                        // The time is stamped before writing, so a write that throws still counts
                        // toward the 10 s throttle.
                        lastEchoTime = DateTime.Now;
                        WriteLine("E=1");
                        Thread.Sleep(100);
                        WriteLine("PROMPT=0");
                        Thread.Sleep(100);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return success;
        }

        // The underlying transaction (but with some retry capability)
        private bool baseTransaction(String command, out String reply)
        {
            string s = "";
            string errorText = String.Empty;
            int retryCount = 0;
            bool success = false;
            bool tookTooLong = false;
            TimeSpan interval = new System.TimeSpan(0);
            TimeSpan ts;
            string transactions = String.Empty;

            reply = "";
            if (!IsOpen)
                return success;
            // Up to four attempts, with retryCount running from 0 to 3.
            for (; (success == false) && (retryCount <= 3); retryCount++)
            {
                DateTime enterTimeStamp = DateTime.Now;
                ts = DateTime.Now - LastQuery;
                int elapsedMs = (int)ts.TotalMilliseconds;
                // Sleeps out the rest of the minimum gap since LastQuery. A negative elapsed time,
                // from a clock step, skips the wait.
                if ((elapsedMs < minTimeBetweenQueries) && (elapsedMs >= 0))
                    Thread.Sleep(minTimeBetweenQueries - elapsedMs);

                lock (readOnlyObject)
                {
                    // continue still increments retryCount, so a closed port uses up attempts
                    // instead of looping forever.
                    if (IsOpen == false)
                        continue;

                    try
                    {
                        // Discards leftover bytes so that the next line read answers this command.
                        laserPort.ReadExisting();
                        laserPort.WriteLine(command);
                        reply = s = laserPort.ReadLine();
                        transactions = transactions + "Command:" + command + ", Full reply:" + s + "\r\n";

                        if (expectEcho)
                        {
                            // A line that does not begin with the echoed command is not success,
                            // and the loop tries again.
                            if (reply.StartsWith(command))
                            {
                                // The echo and surrounding spaces are removed. For example,
                                // command "X?" with line "X? 42" gives "42".
                                reply = reply.Remove(0, command.Length);
                                reply = reply.Trim(' ');
                                LastReply = DateTime.Now;
                                success = true;
                                string someMore = "";
                                bool isFirstMoreLine = true;
                                // Drains anything still arriving. The first read is immediate, and
                                // later reads wait 100 ms each, until one comes back empty. Extra
                                // text is joined after "\r\n", and tookTooLong records it for the
                                // diagnostic.
                                do
                                {
                                    if (!isFirstMoreLine)
                                        Thread.Sleep(100);
                                    someMore = laserPort.ReadExisting();
                                    if (someMore != "")
                                    {
                                        if (isFirstMoreLine)
                                        {
                                            reply = reply + "\r\n";
                                            isFirstMoreLine = false;
                                        }
                                        tookTooLong = true;
                                        reply = reply + someMore;
                                    }
                                } while (someMore != "");

                            }
                        }
                        else
                        {
                            success = true;
                            LastReply = DateTime.Now;
                        }
                    }
                    catch (TimeoutException e)
                    {
                        interval = DateTime.Now - enterTimeStamp;
                        // Only on the final attempt, and only when someone is subscribed, does a
                        // timeout trigger a ?SV probe. Disconnection is reported only if that
                        // probe also times out.
                        if ((DisconnectionEvent != null) && (success == false) && (retryCount >= 3))
                        {
                            {
                                laserPort.WriteLine("PROMPT=0");
                                laserPort.WriteLine("?SV");
                                try
                                {
                                    laserPort.ReadLine();
                                }
                                catch
                                {
                                    // The diagnostic is built once and includes every command and
                                    // reply seen during these attempts.
                                    if (errorText == string.Empty)
                                    {
                                        errorText = "BaseTransaction failed at " + DateTime.Now.ToString("MM/dd/yy H:mm:ss.fff") + ",\r\n TimeoutException Text=" + e.Message + ",\r\n ThreadID=" + Thread.CurrentThread.ManagedThreadId.ToString();
                                        errorText += ",\r\n Retry count = " + retryCount.ToString() + ",\r\n Command=" + command + ",\r\n Transactions:,\r\n" + transactions;
                                        errorText += ",\r\n Additional lines read = " + tookTooLong.ToString() + ",\r\n time=" + interval.TotalMilliseconds.ToString("F0") + "ms";
                                    }
                                    // The port is closed before the event fires, so handlers see
                                    // Connected and IsOpen already false.
                                    Close();
                                    DisconnectionEvent(this, new DisconnectionEventArgs(errorText));
                                }
                            }
                        }
                    }
                    catch (OverflowException e)
                    {
                        errorText = e.Message;
                    }
                    catch (ArgumentOutOfRangeException e)
                    {
                        errorText = e.Message;
                    }
                    catch (System.UnauthorizedAccessException e)
                    {
                        errorText = e.Message;
                        // Set to 3 so the loop increment makes it 4 and ends the attempts.
                        retryCount = 3; // immediate fail after closing
                    }
                    catch (System.IO.IOException e)
                    {
                        // Port was probably closed after we tested for IsOpen
                        errorText = e.Message;
                        retryCount = 3; // immediate fail after closing
                    }
                    catch (Exception e)
                    {
                        // Other exceptions count as a disconnection only if the port has actually
                        // closed. Otherwise the attempt is retried.
                        if (!laserPort.IsOpen)
                        {
                            errorText = e.Message;
                            Close();
                            if (DisconnectionEvent != null)
                                DisconnectionEvent(this, new DisconnectionEventArgs(errorText));
                        }
                    }
                    finally
                    {
                        interval = DateTime.Now - enterTimeStamp;
                    }
                }
            }
            return success;
        }

		/// <summary>
		/// Writes a single character to the laser
		/// </summary>
		/// <param name="ch">Value to write</param>
		public void WriteByte(char ch)
		{
            char[] text = new char[1];
            text[0] = ch;
            // Only one character is ever sent here. With a delay set, the sleep follows that
            // character.
            if (delayBetweenBytes == 0)
                laserPort.Write(text, 0, 1);
            else
            {
                // don't overflow the receive buffer by sending too fast
                foreach(char c in text)
                {
                    laserPort.Write(String.Format("{0}", c));
                    Thread.Sleep(delayBetweenBytes);
                }
            }
		}

		/// <summary>
		/// Writes and ASCII string to the serial port and adds newline
		/// </summary>
		/// <param name="text">Value to write</param>
		public void WriteLine(String text) // specific to Ti Saph        
		{
            lock(readOnlyObject)
            {
                try
                {
                    // The write is skipped when not open, but the read below still runs.
                    if (IsOpen)
				    {
                        if (delayBetweenBytes == 0)
						    laserPort.WriteLine(text);
                        else
                            laserPort.Write(text + laserPort.NewLine);
                    }
                    // Consumes the echoed line so it is not taken as the reply to the next
                    // transaction. A TimeoutException from this read is not caught here and
                    // reaches the caller.
                    laserPort.ReadLine();
                }
                catch (System.IO.IOException)
                {
                    // An I/O failure closes the port and session instead of propagating. The session
                    // ends first, so Close does not write its closing handshake to the failed port.
                    Connected = false;
                    Close();
                }
            }
		}

		/// <summary>
		/// Reads an ASCII string from the  serial port
		/// </summary>
		/// <returns>String from buffer</returns>
		public String ReadLine()
		{
            return laserPort.ReadLine();
		}

        /// <summary>
        /// Reads character by character. It stops at the newline sequence or once ReadTimeout ms
        /// have passed in total. ReadChar can also throw on its own timeout.
        /// </summary>
        private string ReadLine(string command)
        {
            #region Data read loop

            StringBuilder retVal = new StringBuilder(32);
            Char ch;
            Char ln = (Char)0;
            Boolean gotReply = false;
            DateTime enterTimeStamp = DateTime.Now;
            TimeSpan interval;
            // Echo characters are kept as long as they match the command. The first mismatch ends
            // echo matching.
            bool matchEcho = expectEcho;
            int echoIndex = 0;

            do
            {
                ch = (char)laserPort.ReadChar();
                if (matchEcho == true)
                {
                    if (ch == command[echoIndex])
                    {
                        echoIndex++;
                        retVal.Append(ch);
                        if (echoIndex == command.Length)
                            matchEcho = false;
                    }
                    else
                        matchEcho = false;
                }
                else if (ch == laserPort.NewLine[0])
                {
                    // For a two-character newline, the first character is held back. It is
                    // appended only if another one follows in its place.
                    if (laserPort.NewLine.Length == 1)
                        gotReply = true;
                    else if (ln != 0)
                        retVal.Append(ln);
                    ln = ch;
                }
                else if (laserPort.NewLine.Length > 1 && ch == laserPort.NewLine[1])
                {
                    // The line is complete when the second newline character arrives after a first
                    // one has been seen.
                    if (ln == laserPort.NewLine[0])
                        gotReply = true;
                }
                else if (ch != ' ' || (retVal.Length != 0 && (!expectEcho || retVal.Length != command.Length)))
                    retVal.Append(ch);

                interval = DateTime.Now - enterTimeStamp;
            } while (!gotReply && interval.TotalMilliseconds < laserPort.ReadTimeout);

            #endregion

            return retVal.ToString();

        }

        /// <summary>
        /// Reads a single byte from the serial port
        /// </summary>
        /// <returns>Integer read from the serial port</returns>
        public int ReadByte()
        {
            return laserPort.ReadByte();
        }

        /// <summary>
        /// Queries for string parameter
        /// </summary>
        /// <param name="query">Query to run</param>
        /// <param name="value">Value from the query</param>
        /// <returns>True if valid data was received, false otherwise</returns>
        public override bool GetParam(String function, out String param)
        {
            return Transaction(function, out param);
        }

        /// <summary>
        /// Queries for integer parameter
        /// </summary>
        /// <param name="query">Query to run</param>
        /// <param name="value">Value from the query</param>
        /// <returns>True if valid data was retrieved, false otherwise</returns>
        public override bool GetParam(String function, out int param)
        {
            param = 0;
            String paramInString;
            bool retVal = Transaction(function, out paramInString);
            if (retVal == true)
            {
                try
                {
                    // A reply of exactly "0" is accepted without parsing.
                    if (paramInString == "0")
                    {
                        param = 0;
                        retVal = true;
                    }
                    else if (paramInString != "")
                    {
                        retVal = MyInt32.TryParse(paramInString, out param);
                    }
                    else
                        retVal = false;
                }
                catch (System.FormatException)
                {
                    retVal = false;
                }
                catch (OverflowException)
                {
                    retVal = false;
                }
                catch (ArgumentNullException)
                {
                    retVal = false;
                }

            }
            return retVal;
        }


        /// <summary>
        /// Queries for float parameter
        /// </summary>
        /// <param name="query">Query to run</param>
        /// <param name="value">Value from the query</param>
        /// <returns>True if valid data was retrieved, false otherwise</returns>
        public override bool GetParam(String query, out float param)
        {
            param = 0;
            String paramInString;
            bool retVal = Transaction(query, out paramInString);
            if (retVal == true)
            {
                try
                {
                    // An empty reply is a failure even though the transaction itself succeeded.
                    if (paramInString != "")
                    {
                        retVal = MyFloat.TryParse(paramInString, out param);
                    }
                    else
                        retVal = false;
                }
                catch (OverflowException)
                {
                    retVal = false;
                }
                catch (ArgumentNullException)
                {
                    retVal = false;
                }

            }
            return retVal;
        }
        /// <summary>
        /// Structure for data from the PARAM query
        /// </summary>
        public struct ParamLineSplit
        {
            /// <summary>
            /// Current or actual value of the action (voltage) will be "OFF" if coherent mode is off.
            /// </summary>
            public string ActualValue;
            /// <summary>
            /// Valid range of the value
            /// </summary>
            public string Range;
            /// <summary>
            /// Description of the value
            /// </summary>
            public string Description;
        }

        /// <summary>
        /// Sends a command to the device
        /// </summary>
        /// <param name="command">Command to be executed</param>
        /// <returns>FALSE -- if communication failed other TRUE</returns>
        public override bool SendCommand(String command)
        {
            // The reply content is not checked. This returns false only when WriteLine throws, for
            // example on a timeout reading the echo.
            bool success = true;
            try
            {
                WriteLine(command);
            }
            catch (Exception)
            {
                success = false;
            }
            return success;

        }

        Mutex mutex = new Mutex();

        /// <summary>
        /// When talking to the laser, other instruments can try and talk back, therefore we
        /// need a mechanism for a thread to wait until it gets control of the serial port.
        /// </summary>
        /// <returns>True if the wait succeeded (resources free), false if timed out without successful acquisition</returns>
        public bool GetMutex()
        {
            // Waits up to 2000 ms. A Mutex is owned by a thread, so ReleaseMutex must be called on
            // the same thread that acquired it.
            return mutex.WaitOne(2000, false);
        }

        /// <summary>
        /// Release the serial port resource to other threads as the process is now finished.
        /// </summary>
        public void ReleaseMutex()
        {
            // Throws if the calling thread does not own the mutex.
            mutex.ReleaseMutex();
        }
    }
}
