/*
 * Wraps a SerialPort as a Device that talks to a laser through a line-based text protocol. Open
 * probes the port and steps the baud rate through a fixed cycle when the probe fails. It switches
 * the unit's echo and prompt settings and marks the device Connected only after a "?C" query
 * parses as a number. Queries go through Transaction, which retries, paces commands by
 * MinTimeBetweenQueries and strips the echoed command from the reply; GetParam and SendCommand are
 * thin layers over it. Close restores the echo, prompt and baud rate that Open found.
 */
using System;
using System.IO.Ports;

namespace CommsLibrary
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LaserSerialPort : Device, ISerial
    {
        private SerialPort laserPort;
        // if method is called after communication
        // with HID port, port doesn't work at first.
        // Later calls are successful. Attempt to
        // fix by setting to original baudrate
        // Set to zero when not needed
        private int originalBaudrate;
        public delegate void DisconnectionEventSignature(Object sender, EventArgs args);
        /// <summary>
        /// Backing delegate for DisconnectionEvent; baseTransaction raises it after a read timeout,
        /// once Connected has been cleared.
        /// </summary>
        private DisconnectionEventSignature Disconnected;
        /// <summary>
        /// Time of the last echo-restore attempt in Transaction, which limits that attempt to once
        /// per 10 seconds.
        /// </summary>
        private DateTime lastEchoTime = DateTime.Now;
        /// <summary>
        /// Minimum gap in milliseconds between sending one query and the next; 0 disables the
        /// pause.
        /// </summary>
        private int minTimeBetweenQueries = 0;
        /// <summary>
        /// When nonzero, WriteByte sleeps this many milliseconds after the character and WriteLine
        /// appends NewLine itself instead of calling SerialPort.WriteLine; Open sets it to 50.
        /// </summary>
        private int delayBetweenBytes = 0;
        private string promptText = "";
        /// <summary>
        /// Lets callers claim the port exclusively through GetMutex and ReleaseMutex; methods of
        /// this class do not take it themselves.
        /// </summary>
        private System.Threading.Mutex mutex = new System.Threading.Mutex();
        public event DisconnectionEventSignature DisconnectionEvent
        {
            add { Disconnected += value; }
            remove { Disconnected -= value; }
        }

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
            set { laserPort.PortName = value; }
        }

        public int BaudRate
        {
            get { return laserPort.BaudRate; }
            set 
            { 
                // The port is closed and reopened with a 200 ms pause before the new rate takes
                // effect; after a failed reopen IsOpen is false.
                if (IsOpen)
                {
                    laserPort.Close();
                    laserPort.BaudRate = value;
                    System.Threading.Thread.Sleep(200);
                    try
                    {
                        laserPort.Open();
                    }
                    catch (Exception)
                    { }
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

        /// <summary>
        /// Sets CR LF as the line terminator and 2-second read and write timeouts; the port is not
        /// opened here.
        /// </summary>
        public LaserSerialPort(string portName)
        {
            TypeOfDevice = DeviceType.Laser;
            DeviceInstance = 0;

            laserPort = new SerialPort();
            laserPort.PortName = portName;
            laserPort.NewLine = "\r\n";
            laserPort.ReadTimeout = 2000;
            laserPort.WriteTimeout= 2000;
        }

        /// <summary>
        /// Makes at most two attempts, since the loop test passes only for retries 0 and 1. Each
        /// attempt reopens the port after a 200 ms pause and runs the probe. A failed attempt
        /// closes the port and moves the rate one step along the cycle 1200 → 2400 → … → 115200 →
        /// 1200, so a port set to 9600 is tried at 9600 and then at 19200. A rate outside the cycle
        /// is retried unchanged.
        /// </summary>
        public override void Open()
        {
            int baud = BaudRate;
            int retries = 0;
            bool success = false;

            // Transaction refuses to send unless Connected, so clearing it keeps queries silent
            // until the probe sets it.
            Connected = false;
            originalBaudrate = 0;
            

            while ((!success) && (retries++ < 2))
            {
                if (IsOpen)
                    laserPort.Close();

                System.Threading.Thread.Sleep(200);
                try
                {
                    laserPort.Open();
                }
                catch (Exception)
                { }

                if (laserPort.IsOpen)
                {
                    // Check that this is our laser
                    try
                    {
                        // IsOpen must be true before probing, because WriteLine sends nothing
                        // while it is false.
                        IsOpen = true;
                        laserPort.ReadExisting();
                        delayBetweenBytes = 50;

                        // An empty line, a 200 ms wait and a discard of whatever arrived clear any
                        // partial input before the settings commands are sent.
                        WriteLine("");
                        System.Threading.Thread.Sleep(200);
                        laserPort.ReadExisting();

                        // With prompt and echo on, the next empty line makes the unit send its
                        // prompt, which is stored in promptText.
                        WriteLine("PROMPT=1");
                        ReadLine();

                        WriteLine("E=1");
                        ReadLine();

                        WriteLine("");
                        System.Threading.Thread.Sleep(200);
                        // Throws TimeoutException after 2 s if no line comes; the catch below
                        // turns that into a failed attempt.
                        promptText = laserPort.ReadLine();
                        promptText = promptText.TrimEnd(null);

                        // Echo and prompt are turned off again so that replies hold only the
                        // command echo and the value; "?C" is the check that the reply parses.
                        // Transaction sends nothing unless Connected, so it is set for the check.
                        WriteLine("E=0");
                        WriteLine("PROMPT=0");
                        Connected = true;
                        float f = float.NaN;
                        // The reply must start with "?C", and the rest must parse as a float that
                        // is not NaN; anything else leaves success false, and the rate is stepped.
                        if (GetParam("?C", out f) && !float.IsNaN(f))
                        {
                            success = Connected = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }

                if (!success)
                {
                    // Change baudrate
                    try
                    {
                        laserPort.Close();
                    }
                    catch (System.IO.IOException)
                    { }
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
                    laserPort.BaudRate = baud;
                }
            }
            if (success)
            {
                Connected = true;
                // The rate that worked is saved so that Close can tell the unit to return to it.
                originalBaudrate = BaudRate;
            }
            else
            {
                Connected = false;
                IsOpen = false;
                laserPort.Close();
            }
        }

        /// <summary>
        /// Sends commands only when Connected and the terminator is not ";". It turns echo and
        /// prompt back on and, if the rate changed since Open, sends "B=" with originalBaudrate
        /// before switching locally through BaudRate's close-and-reopen. Errors there are printed
        /// and do not stop the port closing.
        /// </summary>
        public override void Close()
        {
            if (Connected && (laserPort.NewLine != ";"))
            {
                try
                {
                    WriteLine("E=1");
                    ReadLine();
                    WriteLine("PROMPT=1");

                    if (originalBaudrate != BaudRate)
                    {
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
                IsOpen = false;
                laserPort.Close();
            }
        }

        /// <summary>
        /// Returns false with an empty reply when not Connected. After a failed exchange on an open
        /// port, if more than 10 seconds have passed since the last such attempt, it sends "E=1"
        /// and "PROMPT=0" with 100 ms pauses; the current call still returns false.
        /// </summary>
        public bool Transaction(string command, out string reply)
        {
            if (!this.Connected)
            {
                reply = "";
                return (false);
            }
            bool answer = baseTransaction(command, out reply);
            if (!answer)
            {
                TimeSpan elapsedTime = DateTime.Now - lastEchoTime;
                if (IsOpen && elapsedTime.TotalSeconds > 10)
                {
                    lastEchoTime = DateTime.Now;
                    WriteLine("E=1");
                    System.Threading.Thread.Sleep(100);
                    WriteLine("PROMPT=0");
                    System.Threading.Thread.Sleep(100);
                }
            }
            return (answer);
        }

        /// <summary>
        /// Tries up to three times until a line starts with the command text. The command is then
        /// cut off and spaces trimmed, so command "?C" with line "?C 12.5" yields "12.5".
        /// </summary>
        private bool baseTransaction(string command, out string reply)
        {
            int count = 0;
            bool answer = false;

            reply = "";
            if (IsOpen)
            {
                while ((!answer) && (count < 3))
                {
                    count++;
                    // Don't send commands too quickly, otherwise we upset the laser
                    TimeSpan duration = DateTime.Now - LastQuery;
                    int dTime = (int)duration.TotalMilliseconds;
                    if (dTime < minTimeBetweenQueries)
                        System.Threading.Thread.Sleep(minTimeBetweenQueries - dTime);

                    if (IsOpen)
                    {
                        try
                        {
                            // Discard, write and read share a lock on this instance, so concurrent
                            // callers cannot pair a command with another caller's reply.
                            lock (this)
                            {
                                laserPort.DiscardInBuffer();

                                WriteLine(command);
                                LastQuery = DateTime.Now;
                                reply = laserPort.ReadLine();
                            }
                            if (reply.StartsWith(command))
                            {
                                reply = reply.Remove(0, command.Length);
                                reply = reply.Trim(new char[] { ' ' });
                                answer = true;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(10);
                                answer = false;
                            }
                            LastReply = DateTime.Now;
                        }
                        catch (TimeoutException)
                        {
                            Connected = false;
                            if (Disconnected != null)
                            {
                                Disconnected(this, new EventArgs());
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            // Do nothing, try again
                        }
                        catch (OverflowException)
                        {
                            // Do nothing, try again
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // Do nothing, try again
                        }
                    }
                }
            }
            return (answer);
        }

        /// <summary>
        /// With no delay the character goes out through the char-array Write; otherwise it is
        /// written as a one-character string followed by the delay.
        /// </summary>
        public void WriteByte(char ch)
        {
            char[] ca = new char[1];
            ca[0] = ch;
            if (delayBetweenBytes == 0)
                laserPort.Write(ca, 0, 1);
            else
            {
                foreach (char c in ca)
                {
                    laserPort.Write(String.Format("{0}", c));
                    System.Threading.Thread.Sleep(delayBetweenBytes);
                }
            }

        }


        /// <summary>
        /// Does nothing while IsOpen is false.
        /// </summary>
        public void WriteLine(string text)
        {
            if (IsOpen)
            {
                if (delayBetweenBytes == 0)
                    laserPort.WriteLine(text);
                else
                    laserPort.Write(text + laserPort.NewLine);
            }
        }

        public string ReadLine()
        {
            return (laserPort.ReadLine());
        }

        public int ReadByte()
        {
            return (laserPort.ReadByte());
        }

        /// <summary>
        /// Waits up to 2 seconds and returns false if another thread still holds the mutex; a true
        /// result must be paired with ReleaseMutex on the same thread.
        /// </summary>
        public bool GetMutex()
        {
            return (this.mutex.WaitOne(2000, false));
        }

        public void ReleaseMutex()
        {
            this.mutex.ReleaseMutex();
        }

        public override bool GetParam(string function, out string param)
        {
            return (Transaction(function, out param));
        }

        /// <summary>
        /// A reply of exactly "0" is accepted without parsing, and other non-empty replies go
        /// through MyInt32.TryParse. An empty reply, or a parse exception, gives false.
        /// </summary>
        public override bool GetParam(string function, out int param)
        {
            param = 0;
            string s;
            bool answer = Transaction(function, out s);
            if (answer)
            {
                try
                {
                    if (s == "0")
                    {
                        param = 0;
                        answer = true;
                    }
                    else if (s != "")
                    {
                        answer = MyInt32.TryParse(s, out param);
                    }
                    else
                        answer = false;
                }
                catch (FormatException)
                {
                    answer = false;
                }
                catch (System.OverflowException)
                {
                    answer = false;
                }
                catch (System.ArgumentNullException)
                {
                    answer = false;
                }
            }
            return (answer);
        }

        /// <summary>
        /// Same as the integer form but without the "0" shortcut; the value comes from
        /// MyFloat.TryParse.
        /// </summary>
        public override bool GetParam(string query, out float param)
        {
            param = 0;
            string s;
            bool answer = Transaction(query, out s);
            if (answer)
            {
                try
                {
                    if (s != "")
                    {
                        answer = MyFloat.TryParse(s, out param);
                    }
                    else
                        answer = false;
                }
                catch (System.OverflowException)
                {
                    answer = false;
                }
                catch (System.ArgumentNullException)
                {
                    answer = false;
                }
            }
            return (answer);
        }

        /// <summary>
        /// The reply text is discarded; the result only says whether the echoed command came back.
        /// </summary>
        public override bool SendCommand(string command)
        {
            string s;
            return (Transaction(command, out s));
        }
    }
}
