// Stands in for SciChart's XyDataSeries (SciChart.Charting.Model.DataSeries), the chart point
// series ThorBP209USBDevice fills with slit scans: a plain list of (x, y) points.
using System.Collections.Generic;

namespace SciChart.Charting.Model.DataSeries
{
    public class XyDataSeries<TX, TY>
    {
        private readonly List<TX> xValues;
        private readonly List<TY> yValues;

        public XyDataSeries(int capacity)
        {
            xValues = new List<TX>(capacity);
            yValues = new List<TY>(capacity);
        }

        public int Count
        {
            get { lock (xValues) return xValues.Count; }
        }

        /// <summary>Copies of the x and y values, taken together.</summary>
        public void GetValues(out TX[] x, out TY[] y)
        {
            lock (xValues)
            {
                x = xValues.ToArray();
                y = yValues.ToArray();
            }
        }

        public void Clear()
        {
            lock (xValues)
            {
                xValues.Clear();
                yValues.Clear();
            }
        }

        public void Append(TX x, TY y)
        {
            lock (xValues)
            {
                xValues.Add(x);
                yValues.Add(y);
            }
        }
    }
}
