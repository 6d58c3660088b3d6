// Stand-in for a laser on a serial port that LaserSerialPort drives (there is none on this
// machine), run by `mono Stubs.exe serial laser PORT`; also the line dialect that the Chameleon and
// Macallan models build on. Each line sent is echoed as typed (E=1) and answered on the same line
// from the parameter table: `?NAME` reads a parameter, `NAME=value` sets it (`?P 1.25`). This
// laser heads every answer with its command even with E=0; the models built on it only while
// E=1. The line ends with ETX (EOT=1) and CR LF, and the prompt follows (PROMPT=1). E, PROMPT, EOT
// and the baud rate B are parameters of the table too; `?SV` answers the model and firmware version.
using System;
using System.Text;

namespace Stubs
{
    public class LineLaser : VirtualSerialDevice
    {
        protected const string Unknown = "ERROR: UNKNOWN COMMAND";
        protected const string Denied = "ERROR: ACCESS DENIED";
        private static readonly int[] Rates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

        public LineLaser()
        {
            Table.Add("E", false, "Echo of the characters sent", 0, 1, "1");
            Table.Add("PROMPT", false, "Prompt after each reply", 0, 1, "1");
            Table.Add("EOT", false, "ETX at the end of each reply", 0, 1, "0");
            Table.Add("B", false, "Baud rate", 1200, 115200, "19200");
            Table.Add("C", true, "Diode current (A)", 0, 50, "12.5");
        }

        /// <summary>The model name: the prompt is this name and '>'.</summary>
        protected virtual string Model
        {
            get { return "LASER"; }
        }

        protected virtual string Prompt
        {
            get { return Model + ">"; }
        }

        /// <summary>What follows the echo of a command when the answer is a single line.</summary>
        protected virtual string Separator
        {
            get { return " "; }
        }

        /// <summary>Whether every answer is headed by its command, whatever E says.</summary>
        protected virtual bool HeadsAnswersWithCommand
        {
            get { return true; }
        }

        protected bool IsOn(string name)
        {
            return Table.Find(name).Value == "1";
        }

        protected override void OnLine(string line)
        {
            // The characters were echoed as they came, so the echo setting before the command counts.
            bool echo = IsOn("E") || HeadsAnswersWithCommand;
            string answer = Answer(line.Trim());
            StringBuilder text = new StringBuilder();
            if (echo)
            {
                text.Append(line);
                if (answer.Length > 0)
                {
                    text.Append(answer.Contains("\r\n") ? "\r\n" : Separator);
                }
            }
            text.Append(answer);
            if (IsOn("EOT"))
            {
                text.Append(ETX);
            }
            text.Append("\r\n");
            if (IsOn("PROMPT"))
            {
                text.Append(Prompt);
            }
            Write(text.ToString());
        }

        /// <summary>Carries out one command and returns its answer ("" for none).</summary>
        protected virtual string Answer(string command)
        {
            if (command.Length == 0)
            {
                return "";
            }
            if (command.StartsWith("?"))
            {
                string name = Name(command.Substring(1));
                if (name == "SV")
                {
                    return Model + "\t1.08";
                }
                Parameter p = Table.Find(name);
                return p == null ? Unknown : p.Value;
            }
            int eq = command.IndexOf('=');
            if (eq > 0)
            {
                return Set(Name(command.Substring(0, eq)), command.Substring(eq + 1).Trim());
            }
            return Unknown;
        }

        protected string Set(string name, string value)
        {
            Parameter p = Table.Find(name);
            int rate;
            if (p == null)
            {
                return Unknown;
            }
            if (p.ReadOnly)
            {
                return "ERROR: READ ONLY";
            }
            if ((name == "B" && !(int.TryParse(value, out rate) && Array.IndexOf(Rates, rate) >= 0)) || !Table.TrySet(name, value))
            {
                return "ERROR: OUT OF RANGE";
            }
            return "";
        }

        /// <summary>A parameter name in upper case, without the optional SYS: prefix.</summary>
        protected static string Name(string text)
        {
            text = text.Trim().ToUpperInvariant();
            return text.StartsWith("SYS:") ? text.Substring(4) : text;
        }
    }
}
