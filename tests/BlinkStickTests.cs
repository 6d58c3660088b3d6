/*
 * The tests check BlinkStickLEDDevice against the process-wide LedStick.Attached list: colour set,
 * morph and read on the stick chosen by serial, and refusal for an unknown, busy or unplugged
 * stick. The second test clears the list under its lock and restores it in finally.
 */
using System;
using System.Linq;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>The virtual sticks are process-wide, so these run in turn.</summary>
    public class BlinkStickTests
    {
        [Fact]
        public void SetsMorphsAndReadsTheColourOfTheStickOpenedBySerial()
        {
            BlinkStickLEDDevice.GetDevices();
            // Both virtual sticks are listed by serial in attach order.
            Assert.Equal(new[] { "BS000101-3.0", "BS000102-3.0" }, BlinkStickLEDDevice.DeviceList.Keys);
            LedStick[] sticks = LedStick.Attached.ToArray();
            string other = sticks[0].Color;

            BlinkStickLEDDevice led = new BlinkStickLEDDevice("BS000102-3.0");
            // DeviceInstance is expected to be this serial's position in the device list, here the
            // second.
            Assert.Equal(1, led.DeviceInstance);
            led.Open();
            Assert.True(led.IsOpen && led.Connected);
            Assert.True(led.SendCommand("SetColor:#102030"));
            Assert.Equal("#102030", sticks[1].Color);
            Assert.True(led.GetParam("ReadColor", out string colour));
            Assert.Equal("#102030", colour);

            // The read right after the morph already gives orange's final #FFA500, and the other
            // stick keeps its colour.
            Assert.True(led.SendCommand("MorphColor:orange:50:5"));
            Assert.True(led.GetParam("ReadColor", out colour));
            Assert.Equal("#FFA500", colour);
            Assert.Equal(other, sticks[0].Color);
            // A command name that is not handled returns false.
            Assert.False(led.SendCommand("Blink:red"));
            led.Close();
            Assert.False(led.IsOpen);
            // After Close the read fails and gives an empty string, not null.
            Assert.False(led.GetParam("ReadColor", out colour));
            Assert.Equal("", colour);
        }

        [Fact]
        public void AnUnpluggedStickFailsToReadAndNoneIsFoundWithoutSticks()
        {
            BlinkStickLEDDevice.GetDevices();
            BlinkStickLEDDevice unknown = new BlinkStickLEDDevice("BS009999-3.0");
            Assert.False(unknown.Connected);
            Assert.Equal("", unknown.DeviceName);
            unknown.Open();
            Assert.False(unknown.IsOpen);
            Assert.False(unknown.SendCommand("SetColor:red"));
            Assert.False(unknown.GetParam("ReadColor", out string none));
            unknown.Close();

            LedStick[] sticks = LedStick.Attached.ToArray();
            BlinkStickLEDDevice led = new BlinkStickLEDDevice(sticks[0].Serial);
            // A stick marked InUse makes Open fail; the mark is cleared before the retry so that
            // it opens.
            sticks[0].InUse = true;
            led.Open();
            Assert.False(led.IsOpen || led.Connected);
            sticks[0].InUse = false;
            led.Open();
            try
            {
                // With the open stick unplugged, the next read is expected to fail and also to
                // leave the device closed and disconnected.
                lock (LedStick.Attached)
                    LedStick.Attached.Clear();
                Assert.False(led.GetParam("ReadColor", out string colour));
                Assert.False(led.IsOpen || led.Connected);

                BlinkStickLEDDevice.GetDevices();
                Assert.Empty(BlinkStickLEDDevice.DeviceList);
                led.Open();
                Assert.False(led.IsOpen);
            }
            finally
            {
                lock (LedStick.Attached)
                    LedStick.Attached.AddRange(sticks);
            }
        }
    }
}
