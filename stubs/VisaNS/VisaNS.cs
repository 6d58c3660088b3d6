// Stands in for NI-VISA's .NET API (NationalInstruments.VisaNS): the resource manager and the
// message-based session that ThorPM100USBDevice calls. The instruments on this machine's VISA are
// the virtual power meters in Stubs.VisaPowerMeter.Attached.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Stubs;

namespace NationalInstruments.VisaNS
{
    public class ResourceManager
    {
        private static readonly ResourceManager localManager = new ResourceManager();

        public static ResourceManager GetLocalManager()
        {
            return localManager;
        }

        /// <summary>
        /// Names of the attached instruments matching a VISA expression: '?' is any one
        /// character, '*' and '+' repeat the one before, [..] is a set; case is ignored.
        /// </summary>
        public string[] FindResources(string expression)
        {
            StringBuilder pattern = new StringBuilder("^");
            for (int i = 0; i < expression.Length; i++)
            {
                char c = expression[i];
                int close = c == '[' ? expression.IndexOf(']', i) : -1;
                if (c == '?')
                    pattern.Append('.');
                else if (c == '*' || c == '+')
                    pattern.Append(c);
                else if (close > i)
                {
                    pattern.Append(expression, i, close - i + 1);
                    i = close;
                }
                else
                    pattern.Append(Regex.Escape(c.ToString()));
            }
            Regex match = new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase);
            List<string> found = new List<string>();
            foreach (VisaPowerMeter meter in VisaPowerMeter.List())
            {
                if (match.IsMatch(meter.ResourceName))
                    found.Add(meter.ResourceName);
            }
            return found.ToArray();
        }

        public MessageBasedSession Open(string resourceName)
        {
            VisaPowerMeter meter = VisaPowerMeter.Find(resourceName);
            if (meter == null)
                throw new ArgumentException("VI_ERROR_RSRC_NFOUND: " + resourceName, "resourceName");
            return new MessageBasedSession(meter);
        }
    }

    public class MessageBasedSession : IDisposable
    {
        private VisaPowerMeter meter;

        internal MessageBasedSession(VisaPowerMeter meter)
        {
            this.meter = meter;
        }

        /// <summary>
        /// Writes a command and reads the instrument's reply. A meter that was unplugged or a
        /// query it does not know gets no reply, which VISA reports as a timeout.
        /// </summary>
        public string Query(string command)
        {
            if (meter == null)
                throw new ObjectDisposedException("MessageBasedSession");
            if (VisaPowerMeter.Find(meter.ResourceName) != meter)
                throw new TimeoutException("VI_ERROR_RSRC_NFOUND: " + meter.ResourceName);
            string reply = meter.Answer(command.Trim());
            if (reply == null)
                throw new TimeoutException("VI_ERROR_TMO: " + command.Trim());
            return reply;
        }

        public void Dispose()
        {
            meter = null;
        }
    }
}

namespace Stubs
{
    /// <summary>
    /// A virtual USB power meter on this machine's VISA, named
    /// USB0::&lt;vendor&gt;::&lt;product&gt;::&lt;serial&gt;::INSTR. It reads whatever power
    /// falls on its sensor (Power, in watts). The meters plugged in are those in Attached.
    /// </summary>
    public class VisaPowerMeter
    {
        public static readonly List<VisaPowerMeter> Attached = new List<VisaPowerMeter>
        {
            new VisaPowerMeter("0x8072", "P0012345")
        };

        public VisaPowerMeter(string product, string serial)
        {
            Product = product;
            Serial = serial;
        }

        public string Vendor { get; set; } = "0x1313";
        public string Product { get; set; }
        public string Serial { get; set; }
        public double Power { get; set; } = 0.0025;

        public string ResourceName
        {
            get { return "USB0::" + Vendor + "::" + Product + "::" + Serial + "::INSTR"; }
        }

        internal static VisaPowerMeter[] List()
        {
            lock (Attached)
                return Attached.ToArray();
        }

        internal static VisaPowerMeter Find(string resourceName)
        {
            foreach (VisaPowerMeter meter in List())
            {
                if (string.Equals(meter.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase))
                    return meter;
            }
            return null;
        }

        /// <summary>The reply to one SCPI query, or null when the meter has none.</summary>
        internal string Answer(string query)
        {
            if (query.Equals("READ?", StringComparison.OrdinalIgnoreCase))
                return Power.ToString("E6", CultureInfo.InvariantCulture) + "\n";
            return null;
        }
    }
}
