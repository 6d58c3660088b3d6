// Stand-in for the lasers whose replies end in ETX (Fidelity, RapidSeed, Talisker Compact): the
// dialect they share. A reply is the echo (the line and a TAB, while echo is on), the text, ETX,
// CR LF and the prompt (while prompt is on). Queries (?NAME) always get a reply; a setting that is
// taken is acknowledged only while echo is on, a refused one always gets its error. Read-only
// parameters are measured when queried, which takes MeasureMilliseconds. With service access the
// laser goes to its bootloader (prompt BTL>, always shown, RUN=1 restarts the main firmware) or
// hands the line to its seeder (seed direct mode) until SEEDER:DIRECT=0.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Stubs
{
    public abstract class EtxLaser : VirtualSerialDevice
    {
        public const string ServicePassword = "COMPACTSERVICE";
        public const string TableQuery = "?SYS:PARAMS";
        public const int MeasureMilliseconds = 300;
        public const int RestartMilliseconds = 2000;
        private static readonly string[] Switches = { "E", "PROMPT", "SYS:DL", "SYS:BTLMODE", "SEEDER:DIRECT", "RUN" };
        private static readonly string[] Rates = { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" };

        private readonly string model;
        private readonly string prefix;
        private readonly string version;
        private bool echo, prompt, bootloader, service, passwordAsked, seedDirect;
        private bool seederBootloader, seederService, seederPasswordAsked;
        private string download = "0";

        /// <param name="model">Name the prompt is made of (MODEL&gt;).</param>
        /// <param name="prefix">Prefix of the laser's own ECHO and PROMPT settings (besides E and PROMPT).</param>
        protected EtxLaser(string model, string prefix, string version)
        {
            this.model = model;
            this.prefix = prefix;
            this.version = version;
            Table.Add("B", false, "Baud rate", 1200, 115200, "9600");
            PowerOn();
        }

        private string Prompt
        {
            get { return bootloader ? "BTL>" : model + ">"; }
        }

        private void PowerOn()
        {
            echo = prompt = true;
            bootloader = service = passwordAsked = seedDirect = false;
        }

        protected override void OnLine(string line)
        {
            if (seedDirect && line != "SEEDER:DIRECT=0")
            {
                Seeder(line);
            }
            else if (line == "")
            {
                if (prompt || bootloader)
                    Write("\r\n" + Prompt);
            }
            else if (bootloader)
            {
                if (line == "RUN=1")
                {
                    Thread.Sleep(RestartMilliseconds);
                    PowerOn();
                    Write("\r\n" + Status() + "\r\n" + Prompt);
                }
                else
                {
                    Answer(line, line == "?SYS:SV" ? "BOOTLOADER 1.02" : "UNKNOWN COMMAND", false);
                }
            }
            else if (line.StartsWith("?"))
            {
                Query(line);
            }
            else
            {
                bool passwordTurn = passwordAsked;
                passwordAsked = false;
                int eq = line.IndexOf('=');
                string text = eq > 0 ? Setting(line.Substring(0, eq), line.Substring(eq + 1))
                    : (passwordTurn && line == ServicePassword) ? Grant() : "UNKNOWN COMMAND";
                if (text != null || echo)
                    Answer(line, text ?? "", false);
            }
        }

        private string Grant()
        {
            service = true;
            return null;
        }

        private void Query(string line)
        {
            string name = line.Substring(1);
            Parameter p = Table.Find(name);
            switch (name)
            {
                case "SYS:SV": Answer(line, Status(), false); break;
                case "SYS:ACCESS": Answer(line, service ? "SERVICE" : "USER", false); break;
                case "SYS:DL": Answer(line, download, false); break;
                case "SYS:PARAMS": Answer(line, Listing(), false); break;
                default: Answer(line, p == null ? "UNKNOWN COMMAND" : p.Value, p != null && p.ReadOnly); break;
            }
        }

        /// <summary>Takes a setting; returns null when taken, else the error or the reply text.</summary>
        private string Setting(string name, string value)
        {
            name = name == prefix + "ECHO" ? "E" : name == prefix + "PROMPT" ? "PROMPT" : name;
            bool flag = value == "1";
            if (Switches.Contains(name) && value != "0" && !flag)
                return "RANGE ERROR";
            if ((name == "SYS:BTLMODE" || name == "SEEDER:DIRECT") && flag && !service)
                return "ACCESS DENIED";
            switch (name)
            {
                case "E": echo = flag; return null;
                case "PROMPT": prompt = flag; return null;
                case "SYS:DL": download = value; return null;
                case "SYS:BTLMODE": bootloader = flag; return null;
                case "SEEDER:DIRECT": seedDirect = flag; return flag ? "SEED DIRECT MODE START" : null;
                case "RUN": return null;
                case "SYS:ACCESS":
                    passwordAsked = value == "SERVICE";
                    service = service && passwordAsked;
                    return passwordAsked || value == "USER" ? null : "RANGE ERROR";
                case "B":
                    if (!Rates.Contains(value))
                        return "RANGE ERROR";
                    Table.Find("B").Value = value;
                    return null;
            }
            Parameter p = Table.Find(name);
            if (p == null)
                return "UNKNOWN COMMAND";
            if (p.ReadOnly)
                return "READ ONLY";
            return Table.TrySet(name, value) ? null : "RANGE ERROR";
        }

        private void Answer(string line, string text, bool measured)
        {
            if (echo && !bootloader)
                Write(line + "\t");
            if (measured)
                Thread.Sleep(MeasureMilliseconds);
            Write(text + ETX + "\r\n" + (prompt || bootloader ? Prompt : ""));
        }

        private string Status()
        {
            return model + " FW " + version + (Table.Find("L").Value == "1" ? " EMISSION ON" : " STANDBY");
        }

        /// <summary>The parameter table: four header lines, a row per parameter, three footer lines.</summary>
        private string Listing()
        {
            List<string> lines = new List<string> { model + " PARAMETERS", "ACCESS " + (service ? "SERVICE" : "USER"), "NAME\tACCESS\tDESCRIPTION\tRANGE\tVALUE", "----" };
            lines.AddRange(Table.Rows.Select(p => string.Join("\t", p.Name, p.ReadOnly ? "" : "RW", p.Description, p.Range, p.Value)));
            lines.Add("----");
            lines.Add(Table.Rows.Count + " PARAMETERS");
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>The seeder in seed direct mode: no echo, no ETX, a prompt after every line.</summary>
        private void Seeder(string line)
        {
            if (seederPasswordAsked && line != "")
            {
                seederService = seederService || line == ServicePassword;
                seederPasswordAsked = false;
            }
            if (line == "SYS:ACCESS=SERVICE")
                seederPasswordAsked = true;
            if (line == "SYS:BTLMODE=1" && seederService)
                seederBootloader = true;
            Write("\r\n" + (seederBootloader ? "BTL>" : "SEEDER>"));
        }
    }
}
