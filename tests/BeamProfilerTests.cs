/*
 * The tests drive BP209Function against the virtual profilers in BeamProfiler.Attached, a
 * process-wide list. Every change to that list is made under its lock, and each test puts the list
 * back in a finally block so that later tests find the same profilers. The first test checks open,
 * scan and close; the second checks the cases where Open must fail, and unplugging.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CommsLibrary;
using SciChart.Charting.Model.DataSeries;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>The virtual profilers are process-wide, so these run in turn.</summary>
    public class BeamProfilerTests
    {
        /// <summary>Waits for a whole slit scan in the series; gives the position and value of its top sample.</summary>
        private static double[] TopOf(XyDataSeries<double, double> series)
        {
            // The series is polled every 50 ms for up to about 3 s until it holds SamplesPerSlit
            // points; the Assert after the loop turns a timeout into a failure. IndexOf of the
            // maximum takes the first sample with the highest intensity, and the result is
            // {position, intensity}.
            Stopwatch clock = Stopwatch.StartNew();
            double[] position, intensity;
            do
            {
                Thread.Sleep(50);
                series.GetValues(out position, out intensity);
            } while (position.Length < BeamProfiler.SamplesPerSlit && clock.ElapsedMilliseconds < 3000);
            Assert.Equal(BeamProfiler.SamplesPerSlit, position.Length);
            int top = Array.IndexOf(intensity, intensity.Max());
            return new[] { position[top], intensity[top] };
        }

        [Fact]
        public void OpenSpinsTheDrumAndTheScanThreadReadsCentroidsAndSlits()
        {
            // This second profiler has its beam off centre. It is added so that the device list
            // holds two serials and Open has to choose by serial.
            BeamProfiler second = new BeamProfiler("M00454321") { BeamX = -300, BeamY = 420 };
            lock (BeamProfiler.Attached)
                BeamProfiler.Attached.Add(second);
            BeamProfiler first = BeamProfiler.Attached[0];
            BP209Function profiler = new BP209Function("M00412345");
            try
            {
                BP209Function.GetDevices();
                // GetDevices refills deviceList from Attached, and the keys are expected in attach
                // order.
                Assert.Equal(new[] { "M00412345", "M00454321" }, BP209Function.deviceList.Keys);
                int openChanges = 0;
                profiler.IsOpenChanged += (s, e) => openChanges++;
                profiler.Open();
                Assert.True(profiler.IsOpen && profiler.Connected);
                Assert.True(first.IsOpen);
                // Opening by serial is expected to open only the profiler with that serial.
                Assert.False(second.IsOpen);
                Assert.Equal(10, first.DrumSpeed);
                Assert.True(first.PositionCorrection && first.AutoGain && first.SpeedCorrection);
                Assert.Equal(new[] { 100.0, -100, 100, -100 }, first.ReferencePositions);

                // Auto gain brings the beam's peak to 80 %; samples lie 35 um apart.
                double[] x = TopOf(profiler.boundXSlitdata), y = TopOf(profiler.boundYSlitdata);
                // ±18 is just over half the 35 µm sample spacing (17.5), so the top sample must be
                // the one nearest the beam centre.
                Assert.InRange(x[0], first.BeamX - 18, first.BeamX + 18);
                Assert.InRange(y[0], first.BeamY - 18, first.BeamY + 18);
                Assert.InRange(x[1], 79, 80);
                // The centroid is held to ±1, much finer than the sample spacing.
                Assert.InRange(profiler.XCentroid, first.BeamX - 1, first.BeamX + 1);
                Assert.InRange(profiler.YCentroid, first.BeamY - 1, first.BeamY + 1);

                profiler.Close();
                Assert.False(profiler.IsOpen);
                Assert.False(first.IsOpen);
                Assert.Equal(1, openChanges);
            }
            finally
            {
                // Dispose and removing the second profiler run even when an assert fails, so the
                // list is back to its starting content.
                profiler.Dispose();
                lock (BeamProfiler.Attached)
                    BeamProfiler.Attached.Remove(second);
            }
        }

        [Fact]
        public void UnpluggingStopsTheScansAndNothingOpensWithoutAProfiler()
        {
            // This snapshot is restored in the finally block below.
            BeamProfiler[] attached = BeamProfiler.Attached.ToArray();
            BP209Function.GetDevices();
            // This serial is not in the device list, so Open is expected to leave it neither open
            // nor connected.
            BP209Function unknown = new BP209Function("M00999999");
            unknown.Open();
            Assert.False(unknown.IsOpen || unknown.Connected);
            // 5 is below the drum speed of 10 that Open sets, so this Open must fail. The limit is
            // put back to 20 before the assert, so a failing assert does not leave the profiler
            // limited.
            attached[0].MaxDrumSpeed = 5;
            BP209Function slow = new BP209Function(attached[0].Serial);
            slow.Open();
            attached[0].MaxDrumSpeed = 20;
            Assert.False(slow.IsOpen);
            slow.Dispose();

            BP209Function profiler = new BP209Function(attached[0].Serial);
            // The close after unplugging is raised off the test thread, so the test waits on this
            // event rather than checking at once.
            ManualResetEventSlim closed = new ManualResetEventSlim();
            bool connectedChanged = false;
            profiler.ConnectedChanged += (s, e) => connectedChanged = true;
            profiler.IsOpenChanged += (s, e) => closed.Set();
            profiler.Open();
            Assert.True(profiler.IsOpen);
            try
            {
                // Clearing the list unplugs every profiler. The open profiler is expected to close
                // and raise ConnectedChanged within 3 s.
                lock (BeamProfiler.Attached)
                    BeamProfiler.Attached.Clear();
                Assert.True(closed.Wait(3000));
                Assert.True(connectedChanged);
                Assert.False(profiler.IsOpen || profiler.Connected);

                BP209Function.GetDevices();
                Assert.Empty(BP209Function.deviceList);
                profiler.Open();
                Assert.False(profiler.IsOpen || profiler.Connected);
            }
            finally
            {
                lock (BeamProfiler.Attached)
                    BeamProfiler.Attached.AddRange(attached);
                profiler.Dispose();
            }

            // ThorBP209USBDevice uses the profiler only where the vendor's driver is installed.
            ThorBP209USBDevice.GetDevices();
            Assert.Empty(ThorBP209USBDevice.DeviceList);
            ThorBP209USBDevice device = new ThorBP209USBDevice(attached[0].Serial);
            device.Open();
            Assert.False(device.IsOpen);
            Assert.True(device.GetParam("GetXCentroid", out float x));
            Assert.Equal(0, x);
        }
    }
}
