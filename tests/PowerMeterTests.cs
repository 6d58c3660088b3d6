/*
 * Tests ThorPM100USBDevice against virtual VISA power meters kept in the process-wide
 * VisaPowerMeter.Attached list. Each test changes the list under its lock and restores it in
 * finally, so later tests in the shared collection see the original set. The first test adds a
 * matching meter and a meter from another vendor. It checks that the scan lists only matching
 * serials, reads power as float, int and string, and checks that reads fail after Close. The
 * second test empties the list to simulate unplugging an open meter.
 */
using System;
using System.Linq;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>The virtual VISA power meters are process-wide, so these run in turn.</summary>
    [Collection("PowerMeterAndSpectrometer")]
    public class PowerMeterTests
    {
        [Fact]
        public void ReadsThePowerOfTheMeterOpenedBySerial()
        {
            VisaPowerMeter meter = new VisaPowerMeter("0x8078", "P0020002") { Power = 2.5 };
            // The foreign meter has a different vendor id and must not appear in DeviceList.
            VisaPowerMeter foreign = new VisaPowerMeter("0x1234", "MY4400") { Vendor = "0x0957" };
            lock (VisaPowerMeter.Attached)
                VisaPowerMeter.Attached.AddRange(new[] { foreign, meter });
            try
            {
                ThorPM100USBDevice.GetDevices();
                // P0012345 was already attached before this test. The new meter is listed after
                // it, and the meter with the other vendor id is left out.
                Assert.Equal(new[] { "P0012345", "P0020002" }, ThorPM100USBDevice.DeviceList.Keys);
                // A serial that the scan did not find cannot be opened.
                ThorPM100USBDevice stray = new ThorPM100USBDevice("P0099999");
                stray.Open();
                Assert.False(stray.IsOpen);
                ThorPM100USBDevice pm = new ThorPM100USBDevice("P0020002");
                Assert.Equal(2, pm.DeviceInstance);
                pm.Open();
                Assert.True(pm.IsOpen && pm.Connected);

                Assert.True(pm.GetParam("ReadPower", out float watts));
                Assert.Equal(2.5f, watts);
                // The int form of the 2.5 W reading gives 2.
                Assert.True(pm.GetParam("ReadPower", out int whole));
                Assert.Equal(2, whole);
                // The new power is picked up by the next read without reopening. The string form
                // matches the current-culture text of the float.
                meter.Power = 0.0125;
                Assert.True(pm.GetParam("ReadPower", out string text));
                Assert.Equal(0.0125f.ToString(), text);

                pm.Close();
                Assert.False(pm.IsOpen);
                Assert.False(pm.GetParam("ReadPower", out watts));
            }
            finally
            {
                lock (VisaPowerMeter.Attached)
                    VisaPowerMeter.Attached.RemoveAll(m => m == meter || m == foreign);
            }
        }

        [Fact]
        public void AnUnpluggedMeterFailsToReadAndIsNoLongerFound()
        {
            // The list is copied before it is cleared so the finally block can put it back.
            // attached[0] relies on at least one meter being attached already.
            VisaPowerMeter[] attached = VisaPowerMeter.Attached.ToArray();
            ThorPM100USBDevice.GetDevices();
            ThorPM100USBDevice pm = new ThorPM100USBDevice(attached[0].Serial);
            pm.Open();
            Assert.True(pm.IsOpen);
            try
            {
                lock (VisaPowerMeter.Attached)
                    VisaPowerMeter.Attached.Clear();
                // A failed read sets watts to 0.
                Assert.False(pm.GetParam("ReadPower", out float watts));
                Assert.Equal(0, watts);

                ThorPM100USBDevice.GetDevices();
                Assert.Empty(ThorPM100USBDevice.DeviceList);
                ThorPM100USBDevice unknown = new ThorPM100USBDevice(attached[0].Serial);
                Assert.False(unknown.Connected);
                // A device that was not found reports an empty name and Connected false, and Open
                // leaves it closed.
                Assert.Equal("", unknown.DeviceName);
                unknown.Open();
                Assert.False(unknown.IsOpen);
            }
            finally
            {
                lock (VisaPowerMeter.Attached)
                    VisaPowerMeter.Attached.AddRange(attached);
                pm.Close();
            }
        }
    }
}
