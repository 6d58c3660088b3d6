// Stand-in for a Chameleon Integra fs laser on a serial port that MacallanPort drives (there is
// none on this machine), run by `mono Stubs.exe serial macallan PORT`. The line dialect of
// LineLaser under the prompt CHAMELEON>, with a TAB between the echo and the answer; `?PARAMS`
// lists the table (name TAB value TAB range TAB description, READ ONLY in place of the range).
// Service access (ACCESS=SERVICE and the password on the next line, or ACCESS=password) allows
// BTLMODE=1 / BOOT=1 into the bootloader (prompt BTL>, left with RUN=1). PUMP:DIRECT=1 and
// SEED:DIRECT=1 pass the lines through to the pump or seed controller, which has its own service
// access and bootloader, until PUMP:DIRECT=0 / SEED:DIRECT=0. A new wavelength (WV=) takes
// TuningMilliseconds to tune to; &TUNP? (tuning progress) answers 100 only once tuning has finished.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Stubs
{
    public class MacallanLaser : LineLaser
    {
        protected override bool HeadsAnswersWithCommand
        {
            get { return false; }
        }

        private const string Password = "SERVICE_PASSWORD";
        public const int TuningMilliseconds = 10000;
        private DateTime tuned;
        private bool service;
        private bool askingPassword;
        private bool bootloader;
        private Controller direct;
        private readonly Dictionary<string, Controller> controllers = new Dictionary<string, Controller>
        {
            { "PUMP", new Controller("PUMP") },
            { "SEED", new Controller("SEED") }
        };

        public MacallanLaser()
        {
            Table.Add("DL", false, "Firmware download mode", 0, 1, "0");
        }

        protected override string Model
        {
            get { return "CHAMELEON"; }
        }

        protected override string Prompt
        {
            get { return bootloader ? "BTL>" : base.Prompt; }
        }

        protected override string Separator
        {
            get { return "\t"; }
        }

        protected override string Answer(string command)
        {
            string upper = command.ToUpperInvariant();
            if (direct != null)
            {
                if (upper == direct.Name + ":DIRECT=0")
                {
                    string name = direct.Name;
                    direct = null;
                    return name + " DIRECT MODE END";
                }
                return direct.Answer(upper);
            }
            if (askingPassword)
            {
                askingPassword = false;
                service = command == Password;
                return service ? "" : Denied;
            }
            if (bootloader)
            {
                switch (upper)
                {
                    case "?SV":
                        return "BOOTLOADER\t2.01";
                    case "ERASE=1":
                        return "";
                    case "RUN=1":
                        bootloader = service = false;
                        return "";
                }
                string name = upper.Contains("=") ? Name(upper.Substring(0, upper.IndexOf('='))) : "";
                return name == "E" || name == "PROMPT" || name == "EOT" || name == "B" ? base.Answer(command) : Unknown;
            }
            switch (upper)
            {
                case "ACCESS=SERVICE":
                    askingPassword = true;
                    return "PASSWORD:";
                case "ACCESS=" + Password:
                    service = true;
                    return "";
                case "ACCESS=USER":
                    service = false;
                    return "";
                case "?ACCESS":
                    return service ? "SERVICE" : "USER";
                case "BTLMODE=1":
                case "BOOT=1":
                    bootloader = service;
                    return service ? "" : Denied;
                case "PUMP:DIRECT=1":
                case "SEED:DIRECT=1":
                    direct = controllers[upper.Substring(0, 4)];
                    return direct.Name + " DIRECT MODE START";
                case "PUMP:DIRECT=0":
                case "SEED:DIRECT=0":
                    return "";
                case "?PARAMS":
                    return "PARAMETERS\r\n" + string.Join("\r\n", Table.Rows.Select(p =>
                        p.Name + "\t" + p.Value + "\t" + (p.ReadOnly ? "READ ONLY" : p.Range) + "\t" + p.Description));
                case "&TUNP?":
                    Thread.Sleep(Math.Max(0, (int)(tuned - DateTime.Now).TotalMilliseconds));
                    return "100";
            }
            string answer = base.Answer(command);
            if (upper.StartsWith("WV=") && answer == "")
            {
                tuned = DateTime.Now.AddMilliseconds(TuningMilliseconds);
            }
            return answer;
        }

        /// <summary>The pump or seed controller reached through direct mode.</summary>
        private class Controller
        {
            private bool service;
            private bool bootloader;

            public Controller(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public string Answer(string command)
            {
                switch (command)
                {
                    case "":
                        return "";
                    case "ACCESS=" + Password:
                        service = true;
                        return "";
                    case "BOOT=1":
                    case "BTLMODE=1":
                        bootloader |= service;
                        return bootloader ? "" : Denied;
                    case "?HELP":
                        return bootloader ? "BOOTLOADER COMMANDS: ?HELP BTL:ERASE=1 RUN=1" : Name + " COMMANDS: ?HELP ACCESS= BOOT=1";
                    case "BTL:ERASE=1":
                        return bootloader ? "" : Unknown;
                    case "RUN=1":
                        bootloader = service = false;
                        return "";
                }
                return Unknown;
            }
        }
    }
}
