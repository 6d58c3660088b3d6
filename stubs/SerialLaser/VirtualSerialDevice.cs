// Stand-in for a laser or power supply on a serial port (there is none on this machine): the
// base of the virtual serial devices. `mono Stubs.exe serial MODEL PORT` runs one on the far end
// of a socat pty pair; the driver opens the near end. The device reads the bytes it is sent,
// splits them into lines (CR, LF, CR LF or ETX) and answers each line from its own state.
using System;
using System.IO;
using System.Text;

namespace Stubs
{
    public abstract class VirtualSerialDevice
    {
        public const char ETX = '\x03';
        private Stream port;
        // Mono's FileStream shares one buffer between reads and writes; replies go out through
        // their own stream so that bytes read ahead are not sent back.
        private Stream output;

        /// <summary>The parameter table that queries read and settings change.</summary>
        public ParameterTable Table { get; } = new ParameterTable();

        /// <summary>Answers one line, received without its line end.</summary>
        protected abstract void OnLine(string line);

        /// <summary>Reads lines from the port until it closes.</summary>
        public void Run(string portPath)
        {
            port = new FileStream(portPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            output = new FileStream(portPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            StringBuilder line = new StringBuilder();
            bool lastWasCR = false;
            int b;
            while ((b = port.ReadByte()) >= 0)
            {
                char c = (char)b;
                if (c == '\n' && lastWasCR)
                {
                    lastWasCR = false;
                    continue;
                }
                lastWasCR = c == '\r';
                if (c == '\r' || c == '\n' || c == ETX)
                {
                    OnLine(line.ToString());
                    line.Clear();
                }
                else
                {
                    line.Append(c);
                }
            }
        }

        protected void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
