/*
 * Drives a laser unit over one serial port using a line-based text protocol. Open tries the port
 * at up to two baud rates. On each attempt it writes setup commands, reads what comes back, and
 * accepts the link only if a "SEED>" or "BTL>" prompt appears. Queries go from GetParam to
 * Transaction to RawTransaction, which writes a line and collects input until an ETX character or
 * the read timeout. Transaction then keeps the text after the last tab, and the GetParam overloads
 * turn that into a string, int, float or a table of rows. IsOpen tracks the port and Connected
 * tracks a verified link, and most calls do nothing until Open has set both. A timeout on the last
 * query try, or during a bootloader switch, clears Connected and raises DisconnectionEvent.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

namespace CommsLibrary
{
    /// <summary>
    /// IsOpen, Connected, LastQuery, TypeOfDevice and DeviceInstance come from Device. IsOpen is
    /// kept in step with the port after every open or close here, and Connected only becomes true
    /// after a prompt has been recognised.
    /// </summary>
    public class RapidSeedPort : Device, ISerial
    {
        /// <summary>
        /// The single port behind every read and write. PortName, BaudRate, Parity, StopBits and
        /// DataBits all forward to it.
        /// </summary>
        private SerialPort laserPort;
        /// <summary>
        /// Open sets this to 0 and records the working rate on success. Close uses it to send the
        /// device back to that rate if BaudRate was changed afterwards.
        /// </summary>
        private int originalBaudrate;

        public delegate void DisconnectionEventSignature(object sender, EventArgs args);

        private DisconnectionEventSignature disconnectionHandler;
        /// <summary>
        /// Both accessors update the handler field with a compare-and-swap loop. If another thread
        /// replaced the field between the read and the swap, CompareExchange returns that newer
        /// value, the comparison fails, and the loop retries from it, so concurrent subscribes and
        /// unsubscribes never overwrite each other.
        /// </summary>
        public event DisconnectionEventSignature DisconnectionEvent
        {
            add
            {
                DisconnectionEventSignature oldHandler, currentHandler;
                DisconnectionEventSignature newHandler;

                do
                {
                    oldHandler = this.disconnectionHandler;

                    // When no handler is subscribed yet, Combine with a null first argument
                    // returns just the new handler.
                    newHandler = (DisconnectionEventSignature)Delegate.Combine(oldHandler, value);

                    currentHandler = System.Threading.Interlocked.CompareExchange<DisconnectionEventSignature>(ref this.disconnectionHandler, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
            remove
            {
                DisconnectionEventSignature oldHandler, currentHandler;
                DisconnectionEventSignature newHandler;

                do
                {
                    oldHandler = this.disconnectionHandler;
                    // Removing the last handler leaves the field null, and the null checks before
                    // raising the event then skip it.
                    newHandler = (DisconnectionEventSignature)Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange<DisconnectionEventSignature>(ref this.disconnectionHandler, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
        }

        /// <summary>
        /// RawTransaction keeps reading until this character shows up, then cuts the text from its
        /// last occurrence to the end.
        /// </summary>
        private const string ETX = "\x03";//ascii 3				// Terminator for serial buffer

        /// <summary>
        /// Stored and exposed only; no method in this class reads it.
        /// </summary>
        private int minTimeBetweenQueries;
        public int MinTimeBetweenQueries
        {
            get { return minTimeBetweenQueries; }
            set { minTimeBetweenQueries = value; }
        }

        /// <summary>
        /// Its Source is set in the constructor. Every write after the first in Open is guarded by
        /// eventLogOK.
        /// </summary>
        System.Diagnostics.EventLog theEventLog = new System.Diagnostics.EventLog();
        private bool eventLogOK = true;
        /// <summary>
        /// Transaction resends echo and prompt commands only if more than 10 seconds have passed
        /// since this time.
        /// </summary>
        DateTime lastEchoTime = DateTime.Now;

        /// <summary>
        /// Applied as both read and write timeout of the port, and RawTransaction also uses
        /// ReadTimeout as its own stopwatch limit.
        /// </summary>
        private const int basicSerialTimeout = 5000;
                
        /// <summary>
        /// Zero until Open sets it to 50. When nonzero, WriteLine uses Write with NewLine appended
        /// instead of SerialPort.WriteLine, and WriteByte sleeps this many milliseconds after its
        /// character.
        /// </summary>
        private int delayBetweenBytes;
        public int DelayBetweenBytes { get { return delayBetweenBytes; } }
        /// <summary>
        /// After Open this is "SEED&gt;" or "BTL&gt;" when a prompt was recognised; otherwise it
        /// keeps the raw text last read, which the failure log includes.
        /// </summary>
        private string promptText = "";
        public string PromptText { get { return promptText; } }

        /// <summary>
        /// Satndard constructor
        /// </summary>
        /// <param name="portName"></param>
        public RapidSeedPort(string portName)
        {
            // The port is only configured here; nothing is opened until Open is called.
            TypeOfDevice = DeviceType.Laser;
            DeviceInstance = 0;
            laserPort = new SerialPort();
            laserPort.PortName = portName;
            // WriteLine appends this and ReadLine stops at it, so each command goes out as one CR
            // LF terminated line.
            laserPort.NewLine = "\r\n";
            laserPort.ReadTimeout = basicSerialTimeout;
            laserPort.WriteTimeout = basicSerialTimeout;
            theEventLog.Source = "CoherentGLAEventSource";
        }

        /// <summary>
        /// Tries to open the port and verify communication.
        /// </summary>
        public override void Open()
        {
            // Starts from the port's current rate (the SerialPort default of 9600 unless set), and
            // is stepped after a failed attempt.
            int baud = BaudRate;
            int attempts = 0;
            bool okToProceed = false;

            try
            {
                // This first write also tests permission: a SecurityException turns logging off
                // for every later write by this object.
                theEventLog.WriteEntry("Opening RapidSeedPort object.", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }
            catch (System.Security.SecurityException)
            {
                this.eventLogOK = false;
            }

            this.Connected = false;
            originalBaudrate = 0;

            // attempts is post-incremented, so the test passes for 0 and 1 and the body runs at
            // most twice. With 9600 the first attempt uses 9600 and the second 19200.
            while (!okToProceed && attempts++ < 2)
            {
                // Closes a port left open by an earlier call or the previous attempt, so it can be
                // reopened at the rate now set.
                if (this.IsOpen)
                {
                    laserPort.Close();
                }
                System.Threading.Thread.Sleep(200);

                try
                {
                    // An open failure is logged but not rethrown; laserPort.IsOpen stays false and
                    // the attempt falls through to the rate step.
                    laserPort.Open();
                }
                catch (Exception exception)
                {
                    if (this.eventLogOK)
                    {
                        theEventLog.WriteEntry("RapidSeedPort. Open. Failed to open " + this.PortName + " at " + this.BaudRate + ".\r\n\r\nThe message was: \r\n" + exception.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                    }
                }

                if (laserPort.IsOpen)
                {
                    try
                    {
                        this.IsOpen = true;
                        // Drops whatever is already buffered, so the read after the setup commands
                        // holds only their replies.
                        laserPort.ReadExisting();
                        // Set before the first write so that every later WriteLine goes through
                        // the Write branch; it is never reset in this class.
                        delayBetweenBytes = 50;
                            // Each setup command is followed by a fixed 250 ms pause. Nothing is
                            // read in between, so all replies pile up for the single ReadExisting
                            // at the end.
                            WriteLine("SEEDER:DIRECT=0");
						System.Threading.Thread.Sleep(250);
                        WriteLine("SYS:PROMPT=1");
                        System.Threading.Thread.Sleep(250);
                        WriteLine("SYS:ECHO=1");
                        System.Threading.Thread.Sleep(250);
                        WriteLine("?SYS:SV");
                        System.Threading.Thread.Sleep(250);
                        promptText = laserPort.ReadExisting();

                        // "SEED>" is tested first, so a reply containing both markers counts as
                        // "SEED>". Text with neither marker fails this attempt.
                        if (promptText.Contains("SEED>"))
                        {
                            promptText = "SEED>";
                            okToProceed = true;
                        }
                        else if (promptText.Contains("BTL>"))
                        {
                            promptText = "BTL>";
                            okToProceed = true;
                        }
                        else
                        {
                            okToProceed = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A write or read error during setup leaves okToProceed false, so this
                        // attempt is treated like an unrecognised reply.
                        if (this.eventLogOK)
                        {
                            theEventLog.WriteEntry("RapidSeedPort. Open. Failed trying to read the command prompt from laser.\r\n" +
                                                    "The last string read was:" + promptText + "\r\n" +
                                                    "The message was: \r\n" + exception.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                        }
                        Console.WriteLine(exception.ToString());
                    }
                }
                // After a failed attempt the port is closed and the rate stepped, whether or not
                // another attempt follows.
                if (!okToProceed)
                {
                    try
                    {
                        laserPort.Close();
                        this.IsOpen = laserPort.IsOpen;
                    }
                    catch (System.IO.IOException)
                    {
                        // ignore errors 'cause we're just trying to shut it down here.
                    }
                    // Each standard rate moves to the next one up, and 115200 wraps to 1200. Any
                    // other value is left unchanged, so the second attempt retries the same rate.
                    switch (baud)
                    {
                        case 1200:
                            baud = 2400;
                            break;
                        case 2400:
                            baud = 4800;
                            break;
                        case 4800:
                            baud = 9600;
                            break;
                        case 9600:
                            baud = 19200;
                            break;
                        case 19200:
                            baud = 38400;
                            break;
                        case 38400:
                            baud = 57600;
                            break;
                        case 57600:
                            baud = 115200;
                            break;
                        case 115200:
                            baud = 1200;
                            break;
                        default:
                            break;
                    }
                    // The next attempt opens the port at the next rate.
                    laserPort.BaudRate = baud;
                }
            }
            // On success the port stays open at the rate that worked.
            if (okToProceed)
            {
                this.Connected = true;
                // BaudRate is the port's current rate, which is the one just verified, because the
                // rate only steps after a failure.
                originalBaudrate = BaudRate;
            }
            else
            {
                if (this.eventLogOK)
                {
                    theEventLog.WriteEntry("RapidSeedPort. Open. Failed attempting to connect to laser.\r\n" +
                                                "PortName=" + PortName + "\r\n" +
                                                "BaudRate=" + BaudRate + "\r\n" +
                                                "The last string read was:" + promptText + "\r\n", EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                }
                this.Connected = false;
                laserPort.Close();
                this.IsOpen = laserPort.IsOpen;
            }
        }
 
        /// <summary>
        /// Close SerialPort
        /// </summary>
        public override void Close()
        {
            // The restore commands are sent only over a verified link. The port is closed below
            // either way.
            if (this.Connected && laserPort.NewLine != ";")
            {
                try
                {
                    WriteLine("E=1");
                    // ReadLine blocks for up to ReadTimeout; a timeout lands in the catch and
                    // skips the remaining commands.
                    ReadLine(); // discard echo as we are going to close anyway
                    WriteLine("PROMPT=1");
                    // The rate command is written at the current rate first, and the port then
                    // switches so it follows the device back to the rate found by Open.
                    if (originalBaudrate != BaudRate)
                    {
                        WriteLine("B=" + originalBaudrate.ToString());
                        this.BaudRate = originalBaudrate;
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                }
            }
            // Connected is cleared even if the restore commands failed.
            this.Connected = false;

            if (laserPort.IsOpen)
            {
                laserPort.Close();
            }
            this.IsOpen = laserPort.IsOpen;
        }

        public string PortName
        {
            get { return laserPort.PortName; }
            // A new name is silently ignored while IsOpen is true; it only takes effect before the
            // next Open.
            set
            {
                if (!IsOpen)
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
                // Changing the rate of an open port means closing and reopening it. An error from
                // reopening is swallowed, so no exception reaches the caller; IsOpen then shows
                // that the port is closed.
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
                {
                    // A closed port just keeps the rate for the next Open.
                    laserPort.BaudRate = value;
                }
            }
        }

        /// <summary>
        /// Parity, StopBits and DataBits forward to the port with no IsOpen check.
        /// </summary>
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


        
        /// <summary>
        /// Issues a query and returns the reply without the echo.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool Transaction(string command, out string reply)
        {
            TimeSpan span;
            string[] lineList;

            // Without a verified link the call returns false with an empty reply and touches
            // nothing on the port.
            if (!this.Connected)
            {
                reply = "";
                return false;
            }

            bool result = RawTransaction(command, out reply);

            // Keeps only the last tab-separated field, so "a\tb\t42" becomes "42". A reply with no
            // tab is returned whole.
            if (reply.Contains("\t"))
            {
                lineList = reply.Split('\t');
                reply = lineList[lineList.Length - 1];
                result = true;
            }
            if (!result)
            {
                // After a failed query, switches echo and prompt back on, as Open and Close leave
                // them, at most once every 10 seconds. lastEchoTime starts at construction, so
                // this can't fire in the first 10 s of the object's life.
                span = DateTime.Now - lastEchoTime;
                if (this.IsOpen && span.TotalSeconds > 10)
                {
                    // The timestamp is updated before writing, so repeated failures within 10
                    // seconds send nothing more.
                    lastEchoTime = DateTime.Now;
                    WriteLine("E=1");
                    Thread.Sleep(100);
                    WriteLine("PROMPT=1");
                    Thread.Sleep(100);
                }
            }
            return result;

        }

        /// <summary>
        /// Issues a query and returns the reply without the echo.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public bool RawTransaction(string query, out string lines)
        {
            string line = "";
            int tries = 0;
            bool ok = false;
            int index;
			Stopwatch stopwatch = new Stopwatch();

            // If the port is closed or the link unverified, lines is "" and false is returned
            // without writing.
            if (this.IsOpen && this.Connected)
            {
                // Up to three tries, and each try resends the query from scratch.
                while (!ok && tries < 3)
                {
                    // Holding the lock on this instance for the whole write-and-read keeps two
                    // threads from interleaving queries or reading each other's replies.
                    lock (this)
                    {
                        try
                        {
                            // Drops unread input and the text of a failed try so the collected
                            // text starts with this query's echo.
                            line = "";
                            laserPort.DiscardInBuffer();
                            this.WriteLine(query);
                            // LastQuery is stamped at every send, including retries.
                            LastQuery = DateTime.Now;
							
							// The stopwatch restarts on every try. The loop polls ReadExisting
							// without sleeping until ETX arrives or ReadTimeout (5000 ms) has
							// passed.
							stopwatch.Restart();
							while ((!line.Contains(ETX)) && (stopwatch.ElapsedMilliseconds < laserPort.ReadTimeout))
							{
								line = line + laserPort.ReadExisting();
							}
							stopwatch.Stop();	
							
							// The timeout is raised here so that it shares the disconnection
							// handling in the catch below.
							if (stopwatch.ElapsedMilliseconds >= laserPort.ReadTimeout)
							{
								throw new TimeoutException();
							}

							// Cuts from the last ETX to the end, so "echo\r\n42\x03" becomes
							// "echo\r\n42"; any text after that ETX is dropped too.
							index = line.LastIndexOf(ETX);
							line = line.Remove(index, line.Length - index);

                            ok = true;
                        }
                        catch (TimeoutException)
                        {
                            // Only a timeout on the third try (tries is 2) counts as a
                            // disconnection, and only when a handler is subscribed. With no
                            // handler, Connected stays true and the method just returns false.
                            if (disconnectionHandler != null && tries >= 2)
                            {
                                this.Connected = false;
                                disconnectionHandler(this, new EventArgs());
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Counted after every try, whether it succeeded or failed; ok ends the
                        // loop on success.
                        tries++;
                    }
                }
            }
            // After a failure this is whatever the last try collected, possibly partial.
            lines = line;
            return ok;
        }

        public void WriteByte(char ch)
        {
            char[] chars = new char[1];
            chars[0] = ch;

            // With no delay the character goes out in one write; otherwise it is written as a
            // string and followed by the delay.
            if (delayBetweenBytes == 0)
                laserPort.Write(chars,0,1);
            else
            {
                foreach (char outch in chars)
                {
                    laserPort.Write(outch.ToString());
                    Thread.Sleep(delayBetweenBytes);
                }
            }
        }

        public void WriteLine(string text)
        {
            // A closed port makes this a silent no-op with no exception, which is why SendCommand
            // checks IsOpen itself.
            if(IsOpen)
            {
                if (delayBetweenBytes == 0)
                    laserPort.WriteLine(text);
                else
                    laserPort.Write(text + laserPort.NewLine);
            }
        }

        public string ReadLine()
        {
            // Blocks until NewLine arrives; SerialPort throws TimeoutException after ReadTimeout.
            return laserPort.ReadLine();

        }

        public int ReadByte()
        {
            return laserPort.ReadByte();
        }

        public override bool GetParam(string function, out string param)
        {
            // Returns the Transaction reply as is, after Transaction has reduced it to the last
            // tab field.
            return Transaction(function, out param);
        }

        #region ISerial Interface Methods
        public override bool GetParam(string function, out int param)
        {
            param = 0;
            string inParam;
            bool result = Transaction(function, out inParam);

            if (result)
            {
                try
                {
                    // An exact "0" is accepted directly. Any other non-empty text is handed to
                    // MyInt32.TryParse, and an empty reply fails with param left at 0.
                    if (inParam == "0")
                    {
                        param = 0;
                        result = true;
                    }
                    else if (inParam != "")
                        result = MyInt32.TryParse(inParam, out param);
                    else
                        result = false;
                }
                catch (FormatException)
                {
                    result = false;
                }
                catch (OverflowException)
                {
                    result = false;
                }
                catch (System.ArgumentNullException)
                {
                    result = false;
                }
            }
            return result;
        }

        public override bool GetParam(string query, out float param)
        {
            param = 0;
            string inParam;
            bool result = Transaction(query, out inParam);

            if (result)
            {
                try
                {
                    // Unlike the int overload there is no "0" shortcut. An empty reply fails with
                    // param left at 0.
                    if (inParam != "")
                        result = MyFloat.TryParse(inParam, out param);
                    else
                        result = false;
                }
                catch (OverflowException)
                {
                    result = false;
                }
                catch (System.ArgumentNullException)
                {
                    result = false;
                }
            }

            return result;
        }


        /// <summary>
        /// One row of a tabular reply: a read-only flag, a description, a range text and the
        /// current value, keyed by the row's first field.
        /// </summary>
        public struct ParamLineSplit
        {
            public bool ReadOnly;
            public string Description;
            public string Range;
            public string ActualValue;
        }

        /// <summary>
        /// Calls RawTransaction directly rather than Transaction, so the whole multi-line text is
        /// kept instead of only the last tab field.
        /// </summary>
        public bool GetParam(string query, out Dictionary<string, ParamLineSplit> param)
        {
            bool result = false;
            string inParams = string.Empty;
            string[] lines;
            ParamLineSplit paramLineSplit;
            int lineNumber;
			
			param = new Dictionary<string, ParamLineSplit>();
			
            if(this.IsOpen && this.Connected
				&& RawTransaction(query, out inParams))
            {
                // Splits on CR and strips a leading LF from each piece, so CR LF line endings
                // leave clean lines.
                lines = inParams.Split('\r');
                for (int i = 0; i < lines.Length; i++)
                    lines[i] = lines[i].TrimStart('\n');
                lineNumber = 0;
                foreach (string line in lines)
                {


                    // lineNumber is post-incremented, so rows 0 to 3 and the last three rows are
                    // skipped. With 10 lines, only indexes 4, 5 and 6 are parsed.
                    if (lineNumber++ > 3 && lineNumber < (lines.Length-2))
                    {
                        string[] args = line.Split('\t');
                        // Rows with fewer than five tab fields are skipped, and fields beyond the
                        // fifth are ignored.
                        if (args.Length >=5)
                        {
                            args[0] = args[0].TrimEnd(' ');
                            args[1] = args[1].TrimEnd(' ');

                            // The first row with a given name wins; later duplicates and rows with
                            // an empty name are dropped.
                            if (!param.ContainsKey(args[0]) && args[0] != string.Empty)
                            {
                                paramLineSplit = new ParamLineSplit();
                                // An empty second field marks the row read-only.
                                paramLineSplit.ReadOnly = args[1] == "" ? true : false;
                                paramLineSplit.Description = args[2];
                                paramLineSplit.Range = args[3];
                                paramLineSplit.ActualValue = args[4];
                                param.Add(args[0], paramLineSplit);
                            }
                        }
                    }
                }
                // True once the raw query succeeded, even if no row was parsed and the dictionary
                // is empty.
                result = true;
            }
            return result;
        }
        #endregion

 

        public override bool SendCommand(string command)
        {
            // No reply is read. False is returned when the port is closed, because WriteLine
            // then writes nothing.
            bool result = IsOpen;
            try
            {
                WriteLine(command);
            }
            catch(Exception)
            {
                // A write error from the port, such as a timeout, is reported as false.
                result = false;
            }
            return result;

        }


        /// <summary>
        /// Turn bootloader mode on or off
        /// </summary>
        /// <param name="BootLoaderOn"></param>
        /// <returns></returns>
        public bool SwitchBootLoader(bool BootLoaderOn)
        {
            int shortWait = 250;
            // After RUN=1 the method waits 20 seconds before reading, to give the unit time to
            // come back with its prompt.
            int longWait = 20000;
            string line = string.Empty;
            bool result = false;

            if (this.eventLogOK)
            {
                theEventLog.WriteEntry("RapidSeedPort. SwitchBootLoader. Attempting to switch bootloading mode: " + (BootLoaderOn ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }

            try
            {
                // Discards pending input so the next read holds only the reply to "?SYS:SV".
                line = laserPort.ReadExisting();

                WriteLine("?SYS:SV");
                Thread.Sleep(shortWait);
                line = laserPort.ReadExisting();
                // With "BTL>" showing, turning on is already done; turning off sends RUN=1 and
                // succeeds only if "SEED>" appears afterwards.
                if (line.Contains("BTL>"))
                {
                    if (!BootLoaderOn)
                    {
                        WriteLine("RUN=1");
                        Thread.Sleep(longWait);
                        line = laserPort.ReadExisting();
                        result = line.Contains("SEED>");
                    }
                    else
                    {
                        result = true;
                    }
                }
                else if (line.Contains("SEED>") && BootLoaderOn)
                {
                    WriteLine("SYS:ACCESS=SERVICE");
                    Thread.Sleep(shortWait);
                    WriteLine("COMPACTSERVICE");
                    Thread.Sleep(shortWait);
                    WriteLine("SYS:BTLMODE=1");

                    Thread.Sleep(shortWait);
                    WriteLine("?SYS:SV");

                    Thread.Sleep(shortWait);
                    line = laserPort.ReadExisting();
                    result = line.Contains("BTL>");
                }
                else if (line.Contains("SEED>"))
                {
                    result = true;
                }
            }
            catch (TimeoutException)
            {
                // Unlike RawTransaction, a timeout here clears Connected even when no handler is
                // subscribed. Only TimeoutException is caught; other port exceptions reach the
                // caller and skip the failure log.
                this.Connected = false;
                if (disconnectionHandler != null)
                {
                    disconnectionHandler(this, new EventArgs());
                }
            }

            if (!result && this.eventLogOK)
            {
                theEventLog.WriteEntry("RapidSeedPort. SwitchBootLoader. Failed attempting to switch bootloading mode: "+(BootLoaderOn ? "On" : "Off")+".\r\n" +
                    "Last reply was:" + line, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
            }
            return result;
        }

        /// <summary>
        /// Turn seed bootloader mode on or off
        /// </summary>
        /// <param name="SeedBootloaderOn"></param>
        /// <returns></returns>
        public bool SwitchSeedBootLoader(bool SeedBootloaderOn)
        {
            int shortWait = 250;
            string line = string.Empty;
            bool result = false;

            if (this.eventLogOK)
            {
                theEventLog.WriteEntry("RapidSeedPort. SwitchSeedBootLoader. Attempting to switch bootloading mode: " + (SeedBootloaderOn ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }

            try
            {
                // Turning off writes straight to the port, bypassing the IsOpen check and byte
                // delay, and reports success without reading any reply.
                if (!SeedBootloaderOn)
                {
 
                    laserPort.WriteLine("SEEDER:DIRECT=0");
                    Thread.Sleep(shortWait);
                    result = true;
                }
                else
                {
                    laserPort.WriteLine("?SYS:ACCESS");
                    Thread.Sleep(shortWait);
                    line = laserPort.ReadExisting();
                    // The upper-casing makes this test case-insensitive. If the access reply lacks
                    // "SERVICE", nothing more is sent and the method returns false.
                    if (line.ToUpper().Contains("SERVICE"))
                    {
                        laserPort.WriteLine("SEEDER:DIRECT=1");
                        Thread.Sleep(shortWait);
                        line = laserPort.ReadExisting();
                        if (line.ToUpper().Contains("SEED DIRECT MODE START"))
                        {
                            // Success only needs some text to come back after this empty line. The
                            // commands that follow are sent either way and their replies are not
                            // read.
                            laserPort.WriteLine("");
                            Thread.Sleep(shortWait);
                            line = laserPort.ReadExisting();
                            if (line != "")
                                result = true;
                            WriteLine("SYS:ACCESS=SERVICE");
                            Thread.Sleep(shortWait);
                            WriteLine("COMPACTSERVICE");
                            Thread.Sleep(shortWait);
                            laserPort.WriteLine("\r\n");
                            Thread.Sleep(shortWait);
                            laserPort.WriteLine("SYS:BTLMODE=1");
                            Thread.Sleep(shortWait);
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
                // As in SwitchBootLoader, Connected is cleared on a timeout whether or not a
                // handler exists.
                this.Connected = false;
                if (disconnectionHandler != null)
                {
                    disconnectionHandler(this, new EventArgs());
                }
            }

            if (!result && this.eventLogOK)
            {
                theEventLog.WriteEntry("RapidSeedPort. SwitchSeedBootLoader. Failed attempting to switch bootloading mode: " + (SeedBootloaderOn ? "On" : "Off") + ".\r\n" +
                    "Last reply was:" + line, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
            }

            return result;
        }

        /// <summary>
        /// Stops threads from querying this port.
        /// </summary>
        /// <returns></returns>
        System.Threading.Mutex mutex = new System.Threading.Mutex();
        /// <summary>
        /// Waits up to 2000 ms and returns false on timeout. No method in this class takes this
        /// mutex, so callers must coordinate through it themselves.
        /// </summary>
        public bool GetMutex()
        {
            return mutex.WaitOne(2000, false);
        }
        
        public void ReleaseMutex()
        {
            // A Mutex belongs to the thread that acquired it, so this must run on that same thread
            // once for each successful GetMutex.
            mutex.ReleaseMutex();
        }
    }
}
