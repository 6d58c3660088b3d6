// Stand-in (part of the virtual serial devices): the parameter table of a virtual laser, with
// each parameter's name, read-only mark, description, range and value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Stubs
{
    /// <summary>
    /// Rows keep insertion order and are found by name ignoring case, the first match winning;
    /// TrySet changes Value only on a writable row whose text parses as an invariant-culture number
    /// within Min..Max, and stores that text as given.
    /// </summary>
    public class Parameter
    {
        public string Name;
        public bool ReadOnly;
        public string Description;
        public double Min;
        public double Max;
        public string Value;

        public string Range
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}-{1}", Min, Max); }
        }
    }

    public class ParameterTable
    {
        private readonly List<Parameter> rows = new List<Parameter>();

        public ParameterTable()
        {
            Add("P", false, "Output power (W)", 0, 20, "1.25");
            Add("L", false, "Laser emission on", 0, 1, "0");
            Add("S", false, "Shutter open", 0, 1, "0");
            Add("WV", false, "Wavelength (nm)", 680, 1080, "800");
            Add("I", true, "Diode current (A)", 0, 50, "12.5");
            Add("T", true, "Head temperature (C)", 0, 60, "22.4");
            Add("HOURS", true, "Operating hours", 0, 100000, "1234");
            Add("FAULT", true, "Fault code", 0, 255, "0");
        }

        public IList<Parameter> Rows
        {
            get { return rows; }
        }

        public void Add(string name, bool readOnly, string description, double min, double max, string value)
        {
            rows.Add(new Parameter { Name = name, ReadOnly = readOnly, Description = description, Min = min, Max = max, Value = value });
        }

        public Parameter Find(string name)
        {
            return rows.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Sets a writable parameter to a number within its range; false otherwise.</summary>
        public bool TrySet(string name, string value)
        {
            Parameter p = Find(name);
            double number;
            if (p == null || p.ReadOnly || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || number < p.Min || number > p.Max)
            {
                return false;
            }
            p.Value = value;
            return true;
        }
    }
}
