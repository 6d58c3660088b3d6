// Stands in for the BlinkStick USB LED library (BlinkStickDotNet.BlinkStick) that
// BlinkStickLEDDevice calls. The sticks it finds are the virtual ones in Stubs.LedStick.Attached.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Stubs;

namespace BlinkStickDotNet
{
    /// <summary>
    /// One stick as found on the bus. Colours are written only while it is open and still
    /// plugged in; otherwise they are lost and GetColor fails.
    /// </summary>
    public class BlinkStick
    {
        private readonly LedStick stick;
        private bool opened;

        private BlinkStick(LedStick stick)
        {
            this.stick = stick;
        }

        public static BlinkStick[] FindAll()
        {
            LedStick[] sticks = LedStick.List();
            BlinkStick[] found = new BlinkStick[sticks.Length];
            for (int i = 0; i < sticks.Length; i++)
                found[i] = new BlinkStick(sticks[i]);
            return found;
        }

        public string Serial
        {
            get { return stick.Serial; }
        }

        public bool Connected
        {
            get { return opened && stick.IsPlugged; }
        }

        public bool OpenDevice()
        {
            if (stick.InUse)
                throw new IOException("The stick is in use by another program: " + stick.Serial);
            opened = stick.IsPlugged;
            return opened;
        }

        public void CloseDevice()
        {
            opened = false;
        }

        /// <summary>Sets the colour given as "#rrggbb", "#rgb" or a colour name.</summary>
        public void SetColor(string color)
        {
            byte r, g, b;
            LedStick.Parse(color, out r, out g, out b);
            if (Connected)
                stick.SetColor(r, g, b);
        }

        /// <summary>
        /// Moves from the present colour to the given one in even steps over duration ms, and
        /// ends on it.
        /// </summary>
        public void Morph(string color, int duration, int steps)
        {
            byte r, g, b, r0, g0, b0;
            LedStick.Parse(color, out r, out g, out b);
            stick.GetColor(out r0, out g0, out b0);
            steps = Math.Max(1, steps);
            for (int i = 1; i <= steps && Connected; i++)
            {
                stick.SetColor((byte)(r0 + (r - r0) * i / steps), (byte)(g0 + (g - g0) * i / steps),
                    (byte)(b0 + (b - b0) * i / steps));
                Thread.Sleep(Math.Max(0, duration) / steps);
            }
        }

        public bool GetColor(out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (!Connected)
                return false;
            stick.GetColor(out r, out g, out b);
            return true;
        }
    }
}

namespace Stubs
{
    /// <summary>
    /// A virtual BlinkStick: an RGB LED that keeps the colour last written to it. The sticks
    /// plugged in are those in Attached, in the order they are found.
    /// </summary>
    public class LedStick
    {
        public static readonly List<LedStick> Attached = new List<LedStick>
        {
            new LedStick("BS000101-3.0"),
            new LedStick("BS000102-3.0")
        };

        private static readonly Dictionary<string, int> names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "black", 0x000000 }, { "white", 0xFFFFFF }, { "red", 0xFF0000 }, { "lime", 0x00FF00 },
            { "green", 0x008000 }, { "blue", 0x0000FF }, { "yellow", 0xFFFF00 }, { "cyan", 0x00FFFF },
            { "aqua", 0x00FFFF }, { "magenta", 0xFF00FF }, { "fuchsia", 0xFF00FF }, { "orange", 0xFFA500 },
            { "purple", 0x800080 }, { "silver", 0xC0C0C0 }, { "gray", 0x808080 }, { "grey", 0x808080 }
        };

        private readonly object sync = new object();
        private byte red, green, blue;

        public LedStick(string serial)
        {
            Serial = serial;
        }

        public string Serial { get; private set; }

        /// <summary>Held open by another program, so opening it here fails.</summary>
        public bool InUse { get; set; }

        public bool IsPlugged
        {
            get { lock (Attached) return Attached.Contains(this); }
        }

        /// <summary>The colour shown, as "#RRGGBB".</summary>
        public string Color
        {
            get { lock (sync) return "#" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2"); }
        }

        internal static LedStick[] List()
        {
            lock (Attached)
                return Attached.ToArray();
        }

        internal void SetColor(byte r, byte g, byte b)
        {
            lock (sync)
            {
                red = r;
                green = g;
                blue = b;
            }
        }

        internal void GetColor(out byte r, out byte g, out byte b)
        {
            lock (sync)
            {
                r = red;
                g = green;
                b = blue;
            }
        }

        internal static void Parse(string color, out byte r, out byte g, out byte b)
        {
            string text = (color ?? "").Trim();
            int rgb;
            if (text.StartsWith("#") && text.Length == 4
                && int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            {
                rgb = ((rgb >> 8) & 0xF) * 0x110000 + ((rgb >> 4) & 0xF) * 0x1100 + (rgb & 0xF) * 0x11;
            }
            else if (!(text.StartsWith("#") && text.Length == 7
                && int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                && !names.TryGetValue(text, out rgb))
            {
                throw new ArgumentException("Not a colour: " + color, "color");
            }
            r = (byte)(rgb >> 16);
            g = (byte)(rgb >> 8);
            b = (byte)rgb;
        }
    }
}
