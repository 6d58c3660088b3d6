// Stand-in for a laser on USB HID (there is none on this machine): a virtual device that
// FileIO.HidFile lists while it is plugged in. It takes 65-byte output reports
// ([0] report id, [1] flags, [2] text length + 3, [3..] command + CR) and answers each command
// with input reports from its own state: the prompt switch, an uptime clock and a parameter
// table. A reply longer than one report goes out as first (0xC0), middle (0x40) and last (0x80)
// packets; a reply that fits is one packet with flags 0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Stubs
{
    public class VirtualUsbLaser
    {
        public const int ReportLength = 65;
        private const int TextPerReport = ReportLength - 3;
        private static readonly List<VirtualUsbLaser> plugged = new List<VirtualUsbLaser>();
        private static int serial;

        private readonly Stopwatch uptime = Stopwatch.StartNew();
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>
        {
            { "P", "1.25" }, { "L", "1" }, { "SHUTTER", "0" }, { "WAVELENGTH", "800" },
            { "CURRENT", "12.5" }, { "TEMPERATURE", "22.4" }, { "FAULTS", "0" }, { "STATUS", "OK" },
        };
        private readonly HashSet<string> readOnly = new HashSet<string> { "CURRENT", "TEMPERATURE", "FAULTS", "STATUS" };

        public VirtualUsbLaser(int vendorId, int productId, string model)
        {
            VendorId = vendorId;
            ProductId = productId;
            Model = model;
            Path = string.Format("/dev/hidraw-virtual{0}", ++serial);
        }

        public static IList<VirtualUsbLaser> Plugged
        {
            get { lock (plugged) { return plugged.ToList(); } }
        }

        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public string Model { get; private set; }
        public string Path { get; private set; }
        public bool PromptOn { get; private set; }

        /// <summary>Every command received, in order.</summary>
        public List<string> Commands { get; } = new List<string>();

        public event Action Unplugged;

        public static VirtualUsbLaser Plug(int productId, string model = "CHAMELEON")
        {
            VirtualUsbLaser device = new VirtualUsbLaser(0x0D4D, productId, model);
            lock (plugged)
            {
                plugged.Add(device);
            }
            return device;
        }

        public void Unplug()
        {
            lock (plugged)
            {
                plugged.Remove(this);
            }
            Unplugged?.Invoke();
        }

        /// <summary>Takes one output report and gives the input reports of the reply.</summary>
        public IEnumerable<byte[]> Receive(byte[] report)
        {
            int length = Math.Max(0, Math.Min(report[2] - 3, ReportLength - 3));
            string command = Encoding.ASCII.GetString(report, 3, length).TrimEnd('\r', '\0');
            lock (Commands)
            {
                Commands.Add(command);
            }
            return Packets(Answer(command.Trim()) + (PromptOn ? Model + ">" : ""));
        }

        private string Answer(string command)
        {
            if (command == "")
            {
                return "";
            }
            if (command.StartsWith("?"))
            {
                string name = command.Substring(1).ToUpperInvariant();
                string value;
                if (name == "UPTIME")
                {
                    return uptime.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
                }
                if (name == "HELP")
                {
                    return "PROMPT UPTIME HELP " + string.Join(" ", parameters.Keys);
                }
                return parameters.TryGetValue(name, out value) ? value : "COMMAND NOT RECOGNISED";
            }
            int eq = command.IndexOf('=');
            if (eq > 0)
            {
                string name = command.Substring(0, eq).Trim().ToUpperInvariant();
                string value = command.Substring(eq + 1).Trim();
                if (name == "PROMPT")
                {
                    PromptOn = value == "1";
                    return "";
                }
                if (parameters.ContainsKey(name) && !readOnly.Contains(name))
                {
                    parameters[name] = value;
                    return "";
                }
            }
            return "COMMAND NOT RECOGNISED";
        }

        private static IEnumerable<byte[]> Packets(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            if (bytes.Length <= TextPerReport)
            {
                yield return Packet(0x00, (byte)(bytes.Length + 2), bytes, 0, bytes.Length);
                yield break;
            }
            int count = (bytes.Length + TextPerReport - 1) / TextPerReport;
            for (int i = 0, offset = 0; i < count; i++, offset += TextPerReport)
            {
                int length = Math.Min(TextPerReport, bytes.Length - offset);
                if (i == 0)
                {
                    yield return Packet(0xC0, (byte)count, bytes, offset, length);
                }
                else if (i < count - 1)
                {
                    yield return Packet(0x40, (byte)(count - i), bytes, offset, length);
                }
                else
                {
                    yield return Packet(0x80, (byte)(length + 2), bytes, offset, length);
                }
            }
        }

        private static byte[] Packet(byte flags, byte lengthByte, byte[] text, int offset, int length)
        {
            byte[] report = new byte[ReportLength];
            report[1] = flags;
            report[2] = lengthByte;
            Array.Copy(text, offset, report, 3, length);
            return report;
        }
    }
}
