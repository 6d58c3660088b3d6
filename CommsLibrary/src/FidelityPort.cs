/*
 * Drives a laser controller over a serial port with a text command protocol whose replies end with
 * ETX. Open probes the port by turning the device prompt on and echo off, asking ?SYS:SV and
 * looking for the "FIDELITY>" prompt, stepping to another baud rate between attempts; only a
 * recognized prompt sets Connected, which Transaction, RawTransaction and the GetParam overloads
 * need. Queries pass through RawTransaction, which holds a Monitor lock on the instance, writes
 * the command and collects bytes until ETX or the read timeout, retrying up to three times and
 * raising DisconnectionEvent after the third timeout when a handler is attached. The GetParam
 * overloads turn replies into strings, ints, floats or a table of parameter rows, while the
 * bootloader switches send fixed command sequences and judge success by the prompt text read back.
 * A separate Mutex lets callers hold the device across several calls.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.ComponentModel;

namespace CommsLibrary
{
    public class FidelityPort : Device, ISerial, INotifyPropertyChanged
    {
        public delegate void DisconnectionEventSignature(object sender, EventArgs args);
        /// <summary>
        /// Raised from RawTransaction after the third consecutive timeout and from either
        /// bootloader switch on a timeout.
        /// </summary>
        public event DisconnectionEventSignature DisconnectionEvent;
        public object thisContext;
        private bool portBusy;
        /// <summary>
        /// Each assignment raises PropertyChanged, even when the value is unchanged, so listeners
        /// get one notification per polled byte during a transaction: true when no byte arrived
        /// within 200 ms or the read failed, false when a byte was read.
        /// </summary>
        public bool PortBusy
        {
            get { return portBusy; }
            set
            {
                portBusy = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PortBusy"));
            }

        }
        private int minTimeBetweenQueries;
        public int MinTimeBetweenQueries
        {
            get { return minTimeBetweenQueries; }
            set { minTimeBetweenQueries = value; }
        }
        EventLog theEventLog = new EventLog();
        /// <summary>
        /// Cleared by Open when its first event-log write is refused with a SecurityException;
        /// every later log write is skipped while it is false.
        /// </summary>
        bool eventLogOK = true;
        /// <summary>
        /// Zero means WriteByte writes its character in one call; Open sets 50, after which
        /// WriteByte sleeps 50 ms after each character and WriteLine uses a single Write of the
        /// text plus NewLine.
        /// </summary>
        private int delayBetweenBytes;
        public int DelayBetweenBytes
        {
            get { return delayBetweenBytes; }
        }
        /// <summary>
        /// Terminator of every reply: RawTransaction stops reading at byte 0x03 and ReadLine uses
        /// it as its line ending.
        /// </summary>
        const string ETX = "\x03";
        /// <summary>
        /// Time of the last E=1 / PROMPT=0 resend in Transaction, used to limit it to once every 10
        /// seconds.
        /// </summary>
        DateTime lastEchoTime = DateTime.Now;
        /// <summary>
        /// Holds the text read during Open's handshake; after a successful Open it is set to
        /// exactly "FIDELITY&gt;".
        /// </summary>
        private string promptText = "";
        /// <summary>
        /// Milliseconds for both read and write timeouts; RawTransaction also uses the read timeout
        /// as its overall limit per attempt.
        /// </summary>
        const int basicSerialTimeout = 5000;
        /// <summary>
        /// Separate from the Monitor lock on this instance used by the read methods; only GetMutex
        /// and ReleaseMutex use it.
        /// </summary>
        Mutex mutex = new Mutex();
        public string PromptText
        {
            get { return promptText; }
        }
        SerialPort laserPort;
        /// <summary>
        /// Zero from the start of Open until a connection succeeds, then the baud rate at which the
        /// device answered.
        /// </summary>
        int originalBaudrate;

        /// <summary>
        /// Only configures the port; nothing is opened until Open. CR LF ends each command, and the
        /// 5000 ms timeouts bound each blocking read or write.
        /// </summary>
        public FidelityPort(string portName)
        {
            TypeOfDevice = CommsLibrary.DeviceType.Laser;
            DeviceInstance = 0;
            laserPort = new SerialPort();
            this.laserPort.PortName = portName;
            laserPort.NewLine = "\r\n";
            laserPort.ReadTimeout = basicSerialTimeout;
            laserPort.WriteTimeout = basicSerialTimeout;
            theEventLog.Source = "CoherentGLAEventSource";
        }

        public string PortName
        {
            get
            {
                return laserPort.PortName;
            }
            set
            {
                // A new name is ignored while the port is open.
                if (!IsOpen)
                {
                    laserPort.PortName = value;
                }
            }

        }

        public int BaudRate
        {
            get
            {
                return laserPort.BaudRate;
            }
            set
            {
                // An open port is closed and reopened around the change, with a 200 ms pause. A
                // failed reopen leaves the port closed and IsOpen false.
                if (IsOpen)
                {
                    laserPort.Close();
                    laserPort.BaudRate = value;
                    Thread.Sleep(200);
                    try
                    {
                        laserPort.Open();
                    }
                    catch (Exception) { }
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
            get
            {
                return laserPort.Parity;
            }
            set
            {
                laserPort.Parity = value;
            }
        }
        public StopBits StopBits
        {
            get
            {
                return laserPort.StopBits;
            }
            set
            {
                laserPort.StopBits = value;
            }
        }
        public int DataBits
        {
            get
            {
                return laserPort.DataBits;
            }
            set
            {
                laserPort.DataBits = value;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        /// <summary>
        /// Tries the handshake at most twice. Example: starting at 9600, the first try runs at
        /// 9600; if it fails the rate steps to 19200 for the second try, and a second failure steps
        /// it again to 38400 before the port is closed.
        /// </summary>
        public override void Open()
        {
            int newBaudRate = this.BaudRate;
            int tryNumber = 0;
            bool success = false;
            try
            {
                theEventLog.WriteEntry("Opening FidelityPort object.", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
            }
            // If we can't log an event we don't care.
            catch (System.Security.SecurityException) { eventLogOK = false; }
            Connected = false;
            originalBaudrate = 0;
            // tryNumber is tested before it is incremented, so the body runs for tries 0 and 1
            // only.
            while (!success && tryNumber++ < 2)
            {
                // IsOpen reflects the previous attempt; the port is closed and given 200 ms before
                // it is reopened.
                if (IsOpen)
                    laserPort.Close();
                Thread.Sleep(200);
                try
                {
                    laserPort.Open();
                }
                catch (Exception e)
                {
                    if (eventLogOK)
                        theEventLog.WriteEntry("FidelityPort. Open. Failed to open " + this.PortName + " at " + this.BaudRate + ".\r\n\r\nThe message was: \r\n" + e.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                }
                if (laserPort.IsOpen)
                {
                    try
                    {
                        // IsOpen must be true before the handshake because WriteLine sends nothing
                        // while IsOpen is false.
                        IsOpen = true;
                        laserPort.NewLine = "\r\n";
                        // Drops whatever was already waiting so the prompt check below sees only
                        // replies to these commands.
                        laserPort.ReadExisting();
                        delayBetweenBytes = 50;
                        // Prompt on and echo off make the ?SYS:SV reply carry the device prompt;
                        // the 250 ms pauses let each reply arrive, since nothing here waits for
                        // ETX.
                        WriteLine("OS:PROMPT=1");
                        Thread.Sleep(250);
                        WriteLine("OS:ECHO=0");
                        Thread.Sleep(250);
                        WriteLine("?SYS:SV");
                        Thread.Sleep(250);
                        // Everything received so far is taken in one read, and the try counts as
                        // good only if it contains "FIDELITY>".
                        promptText = laserPort.ReadExisting();
                        if (promptText.Contains("FIDELITY>"))
                        {
                            promptText = "FIDELITY>";
                            success = true;
                        }
                        else
                        {
                            success = false;
                        }
                    }
                    catch (Exception e)
                    {
                        if (eventLogOK)
                        {
                            theEventLog.WriteEntry("FidelityPort. Open. Failed trying to read the command prompt from laser.\r\nThe last string read was:" + promptText + "\r\nThe message was: \r\n" + e.Message, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                        }
                        Console.WriteLine(e.ToString());
                    }
                }
                // A failed try closes the port and moves to the next rate: each listed rate steps
                // up one, 115200 wraps to 1200, and any rate not listed stays as it is.
                if (!success)
                {
                    try
                    {
                        laserPort.Close();
                        IsOpen = laserPort.IsOpen;
                    }
                    catch (System.IO.IOException) { }

                    switch (newBaudRate)
                    {
                        case 1200: newBaudRate = 2400; break;
                        case 2400: newBaudRate = 4800; break;
                        case 4800: newBaudRate = 9600; break;
                        case 9600: newBaudRate = 19200; break;
                        case 19200: newBaudRate = 38400; break;
                        case 38400: newBaudRate = 57600; break;
                        case 57600: newBaudRate = 115200; break;
                        case 115200: newBaudRate = 1200; break;
                        default: break;
                    }
                    laserPort.BaudRate = newBaudRate;
                }
            }
            if (success)
            {
                Connected = true;
                // The prompt enabled for the handshake is switched off again once connected.
                WriteLine("OS:PROMPT=0");
                originalBaudrate = BaudRate;
            }
            else
            {
                // On final failure the port is closed and Connected stays false; the log records
                // the name, the rate left set and the last text read.
                if (eventLogOK)
                    theEventLog.WriteEntry("FidelityPort. Open. Failed attempting to connect to laser.\r\nPortName=" + PortName + "\r\nBaudRate=" + BaudRate + "\r\nThe last string read was:" + promptText + "\r\n", EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
                Connected = false;
                laserPort.Close();
                IsOpen = laserPort.IsOpen;
            }
        }
        /// <summary>
        /// When connected, puts echo and prompt back on, the reverse of what Open set, reading the
        /// echoed line through ETX in between; any failure is printed to the console and the port
        /// is closed anyway.
        /// </summary>
        public override void Close()
        {
            if (Connected)
            {
                // The restore commands are skipped when the line ending is ";".
                if (laserPort.NewLine != ";")
                {
                    try
                    {

                        WriteLine("OS:ECHO=1");
                        ReadLine();
                        WriteLine("OS:PROMPT=1");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            Connected = false;
            if (this.laserPort.IsOpen)
                this.laserPort.Close();
            IsOpen = laserPort.IsOpen;
        }
        /// <summary>
        /// Wraps RawTransaction for callers that expect one value: a reply containing tabs is cut
        /// to the text after the last tab and counts as success even if RawTransaction reported
        /// failure. Example: "A\tB\t12" becomes "12" with true.
        /// </summary>
        public bool Transaction(string command, out string reply)
        {
            if (!Connected)
            {
                reply = "";
                return false;
            }
            bool value = RawTransaction(command, out reply);
            if (reply.Contains("\t"))
            {
                string[] fields = reply.Split('\t');
                reply = fields[fields.Length - 1];
                value = true;
            }
            // After a failed transaction, E=1 and PROMPT=0 are resent, but only while the port is
            // open and more than 10 seconds after the last resend, so repeated failures do not
            // flood the port.
            if (!value)
            {
                TimeSpan elapsedTime = DateTime.Now - lastEchoTime;
                if ((IsOpen) && (elapsedTime.TotalSeconds > 10))
                {
                    lastEchoTime = DateTime.Now;
                    WriteLine("E=1");
                    Thread.Sleep(100);
                    WriteLine("PROMPT=0");
                    Thread.Sleep(100);
                }
            }
            return value;
        }

        /// <summary>
        /// Sends one query and collects its reply up to ETX, making up to three attempts. lines
        /// gets the text of the last attempt, which can be partial or empty when the result is
        /// false; the ETX byte itself is never included.
        /// </summary>
        public bool RawTransaction(string query, out string lines)
        {

            int tryNumber = 0;
            string reply = string.Empty;
            bool transactionIsOK = false;
            Stopwatch elapsedTimer = new Stopwatch();

            if (IsOpen && Connected)
            {
                while (!transactionIsOK && tryNumber < 3)
                {
                    Boolean lockWasTaken = false;
                    try
                    {
                        // The Monitor lock on this instance keeps ReadLine and ReadExisting from
                        // taking bytes of the reply; the Mutex from GetMutex is not involved.
                        Monitor.Enter(this, ref lockWasTaken);
                        {
                            // Stale input is dropped so the gathered reply belongs to this query.
                            laserPort.DiscardInBuffer();
                            reply = string.Empty;
                            WriteLine(query);
                            LastQuery = DateTime.Now;
                            int incomingByte;
                            incomingByte = 0;
                            elapsedTimer.Restart();
                            // ReadByte returns after at most about 200 ms without data, so the
                            // elapsed time is rechecked at least that often; the loop stops at ETX
                            // or after ReadTimeout, 5000 ms by default.
                            while ((incomingByte != 0x03) && (elapsedTimer.ElapsedMilliseconds < this.laserPort.ReadTimeout))
                            {
                                PortBusy = ReadByte(out incomingByte);
                                // Polls that timed out or failed return true with a zero byte,
                                // which is not appended.
                                if ((incomingByte != 0x03) && !PortBusy)
                                {
                                    reply += (char)incomingByte;
                                }
                            }
                            elapsedTimer.Stop();
                            // Running out of time without ETX becomes a TimeoutException so the
                            // catch below can count it; the next attempt starts with a fresh
                            // write.
                            if (elapsedTimer.ElapsedMilliseconds >= this.laserPort.ReadTimeout)
                                throw new System.TimeoutException();
                            transactionIsOK = true;
                        }
                    }
                    catch (System.TimeoutException)
                    {
                        // Only on the third attempt (tryNumber 2) and only with a subscriber is
                        // Connected cleared and DisconnectionEvent raised; without one Connected
                        // stays true. Other exceptions are swallowed and the attempt repeated.
                        if ((DisconnectionEvent != null) && (tryNumber >= 2))
                        {
                            Connected = false;
                            DisconnectionEvent(this, new System.EventArgs());
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        if (lockWasTaken) Monitor.Exit(this);
                    }
                    tryNumber++;
                }
            }
            lines = reply;
            return transactionIsOK;
        }
        /// <summary>
        /// The single character passes through the loop once; with the 50 ms delay set by Open each
        /// call pauses after writing.
        /// </summary>
        public void WriteByte(char ch)
        {
            char[] oneChar = new char[1];
            oneChar[0] = ch;
            if (delayBetweenBytes == 0)
            {
                laserPort.Write(oneChar, 0, 1);
            }
            else
            {
                foreach (char byt in oneChar)
                {
                    laserPort.Write("" + byt);
                    Thread.Sleep(delayBetweenBytes);
                }
            }
        }

        /// <summary>
        /// Sends nothing and reports nothing while IsOpen is false. Both branches end the text with
        /// NewLine; only the first uses SerialPort.WriteLine.
        /// </summary>
        public void WriteLine(string text)
        {
            if (IsOpen)
            {
                if (delayBetweenBytes == 0)
                {
                    laserPort.WriteLine(text);
                }
                else
                {
                    laserPort.Write(text + laserPort.NewLine);
                }
            }
        }
        /// <summary>
        /// Reads one reply through the next ETX under the instance lock, blocking up to
        /// ReadTimeout. Any exception, a timeout included, is swallowed and gives an empty string.
        /// </summary>
        public string ReadLine()
        {
            string result = "";
            // The line is read up to ETX. NewLine is set back afterwards, so later WriteLine calls
            // still end with CR LF.
            string newLine = laserPort.NewLine;
            laserPort.NewLine = ETX;
            Boolean lockWasTaken = false;
            try
            {
                Monitor.Enter(this, ref lockWasTaken);
                {
                    result = laserPort.ReadLine();

                }
            }
            catch
            {
            }
            finally
            {
                laserPort.NewLine = newLine;
                if (lockWasTaken) Monitor.Exit(this);
            }
            return result;
        }

        /// <summary>
        /// Waits up to 200 ms for one byte. Returns false with the byte when one was read, and true
        /// with zero when the wait ran out or anything threw, so true means "no data" to
        /// RawTransaction.
        /// </summary>
        public bool ReadByte(out int oneByte)
        {
            System.Timers.Timer busyTmr = new System.Timers.Timer();
            try
            {
                busyTmr.Interval = 200;
                // The Elapsed handler runs on a timer thread and only sets busyTimerExpired, which
                // ends the wait loop below.
                busyTmr.Elapsed += new ElapsedEventHandler(busyTmr_Elapsed);
                busyTimerExpired = false;
                busyTmr.Start();
                while (!busyTimerExpired && laserPort.BytesToRead == 0)
                {
                }
                if (busyTimerExpired)
                {
                    oneByte = 0;
                    busyTmr.Stop();
                    return true;
                }
                else
                {
                    oneByte = laserPort.ReadByte();
                    busyTmr.Stop();
                    return false;
                }
            }
            catch
            {
                // Added try block to prevent application crash due to read error.
                oneByte = 0;
                return true;
            }
            finally
            {
                // Disposed on every path, so each call creates and releases its own timer.
                busyTmr.Dispose();
            }
        }
        private bool busyTimerExpired;
        private void busyTmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            busyTimerExpired = true;
        }

        /// <summary>
        /// Reads straight from the port without the instance lock or the 200 ms limit; it blocks up
        /// to ReadTimeout and lets the port's exceptions reach the caller.
        /// </summary>
        public int ReadByte()
        {
            return laserPort.ReadByte();
        }
        /// <summary>
        /// Returns whatever is buffered, read under the instance lock, or an empty string if the
        /// read throws.
        /// </summary>
        public string ReadExisting()
        {
            string buffer = "";
            Boolean lockWasTaken = false;
            try
            {
                Monitor.Enter(this, ref lockWasTaken);
                {
                    buffer = laserPort.ReadExisting();

                }
            }
            catch
            {
            }
            finally
            {
                if (lockWasTaken) Monitor.Exit(this);
            }
            return buffer;
        }

        public override bool GetParam(string function, out string param)
        {
            // Same result as Transaction: false and an empty string when not connected.
            return Transaction(function, out param);
        }

        /// <summary>
        /// The value stays zero unless parsing succeeds. "0" is taken directly, an empty reply
        /// fails, and other text goes to MyInt32.TryParse, whose result becomes the return value.
        /// </summary>
        public override bool GetParam(string function, out int param)
        {
            param = 0;
            string buffer;
            bool ok = Transaction(function, out buffer);
            if (ok)
            {
                try
                {
                    if (buffer == "0")
                    {
                        param = 0;
                        ok = true;
                    }
                    else if (buffer != "")
                    {
                        ok = MyInt32.TryParse(buffer, out param);
                    }
                    else
                    {
                        ok = false;
                    }
                }
                catch (FormatException)
                {
                    ok = false;
                }
                catch (OverflowException)
                {
                    ok = false;
                }
                catch (ArgumentNullException)
                {
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// Like the int overload but without the "0" shortcut; non-empty text goes to
        /// MyFloat.TryParse.
        /// </summary>
        public override bool GetParam(string query, out float param)
        {
            param = 0;
            string buffer;
            bool ok = Transaction(query, out buffer);
            if (ok)
            {
                try
                {
                    if (buffer != "")
                    {
                        ok = MyFloat.TryParse(buffer, out param);
                    }
                    else
                    {
                        ok = false;
                    }
                }
                catch (OverflowException)
                {
                    ok = false;
                }
                catch (ArgumentNullException)
                {
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// Reads a parameter table through RawTransaction directly, so the tab cutting of
        /// Transaction does not apply and each row keeps all its columns.
        /// </summary>
        public bool GetParam(string query, out Dictionary<string, ParamLineSplit> param)
        {
            param = new Dictionary<string, ParamLineSplit>();
            string buffer = string.Empty;
            bool ok = false;
            if (IsOpen && Connected)
            {
                if (RawTransaction(query, out buffer))
                {
                    // Lines are split on CR and the LF that follows each CR is trimmed.
                    string[] lines = buffer.Split('\r');
                    for (int i = 0; i < lines.Length; i++)
                        lines[i] = lines[i].TrimStart('\n');

                    int lineIndex = 0;
                    foreach (string line in lines)
                    {
                        // lineIndex is incremented inside the test, so a line at index k is kept
                        // only when 3 < k < Length - 3: the first four and last three lines are
                        // skipped. Example: with 10 lines, only indexes 4, 5 and 6 are parsed.
                        if ((lineIndex++ > 3) && (lineIndex < lines.Length - 2))
                        {
                            string[] split = line.Split('\t');
                            // A row needs at least five tab-separated fields: name, a field whose
                            // emptiness marks the row read-only, description, range and actual
                            // value. Rows with an empty name or a name already seen are dropped,
                            // so the first occurrence wins.
                            if (split.Length >= 5)
                            {
                                split[0] = split[0].TrimEnd(' ');
                                split[1] = split[1].TrimEnd(' ');

                                if (!param.ContainsKey(split[0]) && split[0] != string.Empty)
                                {
                                    ParamLineSplit paramLineSplit;
                                    paramLineSplit.ReadOnly = (split[1] == "") ? true : false;
                                    paramLineSplit.Description = split[2];
                                    paramLineSplit.Range = split[3];
                                    paramLineSplit.ActualValue = split[4];

                                    param.Add(split[0], paramLineSplit);
                                }
                            }
                        }
                    }
                    ok = true;
                }
            }
            return ok;
        }
        /// <summary>
        /// One row of the table read by the dictionary GetParam, keyed there by the parameter name.
        /// </summary>
        public struct ParamLineSplit
        {
            public string ActualValue;
            public string Range;
            public string Description;
            public bool ReadOnly;
        };
        public override bool SendCommand(string command)
        {
            // Returns false when the port is not open, because WriteLine then sends nothing.
            bool success = IsOpen;
            try
            {
                WriteLine(command);
            }
            catch (Exception)
            {
                // A write that throws, such as on a timeout, also yields false.
                success = false;
            }
            return success;
        }
        // After switch on the Boot loader must be turned on to enable major actions.
        // Note that when the parameters are changed, they are activated.  So this
        // function should be called last before shutting down & restarting the laserPort.
        public bool SwitchBootLoader(bool BootLoaderOn)
        {
            // Each command is followed by a fixed 250 ms pause and replies are taken with
            // ReadExisting rather than by waiting for ETX, so success depends on the reply
            // arriving within that pause.
            const int standardDelay = 250;
            const int waitForResetTime = 20000;     // Generous 20 seconds has been observed to be required.
            string lastReply = string.Empty;
            bool ok = false;

            if (eventLogOK) theEventLog.WriteEntry("FidelityPort. SwitchBootLoader. Attempting to switch bootloading mode: " + ((BootLoaderOn) ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);

            try
            {
                // Open turns the prompt off; it is turned back on, as in Open, so that the ?SYS:SV
                // reply below ends with the prompt that tells the firmware.
                WriteLine("OS:PROMPT=1");
                Thread.Sleep(standardDelay);
                lastReply = this.laserPort.ReadExisting();
                // SYS:DL=0 and SEEDER:DIRECT=0 are sent before the prompt query whichever mode is
                // wanted; their replies are not checked.
                WriteLine("SYS:DL=0");
                Thread.Sleep(standardDelay);
                WriteLine("SEEDER:DIRECT=0");
                Thread.Sleep(standardDelay);
                WriteLine("?SYS:SV");
                Thread.Sleep(standardDelay);
                lastReply = this.laserPort.ReadExisting();
                // "BTL>" means the bootloader is already active and "FIDELITY>" means the main
                // firmware. If neither prompt appears, the call fails.
                if (lastReply.Contains("BTL>"))
                {
                    if (BootLoaderOn)
                        ok = true;
                    else
                    {
                        // Leaving the bootloader: after RUN=1 the call blocks for 20 s and then
                        // needs the main firmware prompt in the reply.
                        WriteLine("RUN=1");
                        Thread.Sleep(waitForResetTime);
                        lastReply = this.laserPort.ReadExisting();
                        ok = lastReply.Contains("FIDELITY>");
                    }
                }
                else if (lastReply.Contains("FIDELITY>"))
                {
                    // Entering the bootloader from the main firmware sends service access,
                    // COMPACTSERVICE and SYS:BTLMODE=1, and counts only if a new ?SYS:SV shows
                    // "BTL>".
                    if (BootLoaderOn)
                    {
                        WriteLine("SYS:ACCESS=SERVICE");
                        Thread.Sleep(standardDelay);
                        WriteLine("COMPACTSERVICE");
                        Thread.Sleep(standardDelay);
                        WriteLine("SYS:BTLMODE=1");
                        Thread.Sleep(standardDelay);
                        WriteLine("?SYS:SV");
                        Thread.Sleep(standardDelay);
                        lastReply = this.laserPort.ReadExisting();
                        ok = lastReply.Contains("BTL>");
                    }
                    else
                    {
                        ok = true;
                    }
                }
            }
            catch (System.TimeoutException)
            {
                // Unlike RawTransaction, a timeout here clears Connected whether or not
                // DisconnectionEvent has a subscriber.
                Connected = false;
                if (DisconnectionEvent != null)
                {
                    DisconnectionEvent(this, new EventArgs());
                }
            }
            if (!ok && eventLogOK) theEventLog.WriteEntry("FidelityPort. SwitchBootLoader. Failed attempting to switch bootloading mode: " + ((BootLoaderOn) ? "On" : "Off") + ".\r\nLast reply was:" + lastReply, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
            return ok;
        }

        // After switch on the Boot loader must be turned on to enable major actions.
        // Note that when the parameters are changed, they are activated.  So this
        // function should be called last before shutting down & restarting the laserPort.
        public bool SwitchSeedBootLoader(bool SeedBootloaderOn)
        {
            const int standardDelay = 250;
            string lastReply = string.Empty;
            bool ok = false;

            if (eventLogOK) theEventLog.WriteEntry("FidelityPort. SwitchSeedBootLoader. Attempting to switch bootloading mode: " + ((SeedBootloaderOn) ? "On" : "Off") + ".", EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);

            try
            {
                // Most commands here go through laserPort.WriteLine directly, so they skip the
                // IsOpen check of WriteLine. Switching off sends SEEDER:DIRECT=0 and reports
                // success without reading a reply.
                if (!SeedBootloaderOn)
                {
                    laserPort.WriteLine("SEEDER:DIRECT=0");
                    Thread.Sleep(standardDelay);
                    ok = true;
                }
                else
                {
                    // Switching on needs "SERVICE" in the ?SYS:ACCESS reply and then "SEED DIRECT
                    // MODE START" after SEEDER:DIRECT=1; both checks ignore case because the reply
                    // is upper-cased.
                    laserPort.WriteLine("?SYS:ACCESS");
                    Thread.Sleep(standardDelay);
                    lastReply = laserPort.ReadExisting();
                    if (lastReply.ToUpper().Contains("SERVICE"))
                    {
                        laserPort.WriteLine("SEEDER:DIRECT=1");
                        Thread.Sleep(standardDelay);
                        lastReply = laserPort.ReadExisting();
                        if (lastReply.ToUpper().Contains("SEED DIRECT MODE START"))
                        {
                            laserPort.WriteLine("");
                            Thread.Sleep(standardDelay);
                            lastReply = laserPort.ReadExisting();
                            // Success is decided here by any non-empty answer to the empty line;
                            // the commands that follow are sent without reading their replies and
                            // do not change the result.
                            if (lastReply != "") ok = true;

                            WriteLine("SYS:ACCESS=SERVICE");
                            Thread.Sleep(standardDelay);
                            WriteLine("COMPACTSERVICE");
                            Thread.Sleep(standardDelay);
                            laserPort.WriteLine("\r\n");
                            Thread.Sleep(standardDelay);
                            laserPort.WriteLine("SYS:BTLMODE=1");
                            Thread.Sleep(standardDelay);
                        }
                    }
                }
            }
            catch (System.TimeoutException)
            {
                Connected = false;
                if (DisconnectionEvent != null)
                {
                    DisconnectionEvent(this, new EventArgs());
                }
            }
            if (!ok && eventLogOK) theEventLog.WriteEntry("FidelityPort. SwitchSeedBootLoader. Failed attempting to switch bootloading mode: " + ((SeedBootloaderOn) ? "On" : "Off") + ".\r\nLast reply was:" + lastReply, EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
            return ok;
        }
        public bool GetMutex()
        {
            // Waits up to 2000 ms and returns false if another thread still holds the mutex. A
            // true result must be paired with ReleaseMutex on the same thread, since a Mutex
            // belongs to the thread that acquired it.
            return mutex.WaitOne(2000, false);
        }
        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }
    }
}
