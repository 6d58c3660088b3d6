using System;
using CommsLibrary;
using Xunit;

namespace Tests
{
    /// <summary>The virtual ps2000 (libps2000.so) has one unit, so these tests run in turn.</summary>
    public class PicoScopeTests
    {
        [Fact]
        public void ReadsPeakAndAverageOfTheGeneratorOnChannelA()
        {
            PicoScopeDevice.GetDevices();
            Assert.Equal(new[] { "CMY27/104" }, PicoScopeDevice.DeviceList.Keys);

            PicoScopeDevice scope = new PicoScopeDevice();
            scope.Open();
            try
            {
                Assert.True(scope.IsOpen && scope.Connected);
                // The driver sets a 1 V peak to peak square wave and the +-5 V range.
                int halfVoltCounts = (int)Math.Round(0.5 / 5 * 32767);
                Assert.True(scope.GetParam("PeakValueChanA", out int peak));
                Assert.Equal(halfVoltCounts, peak);
                Assert.True(scope.GetParam("PeakValueChanA", out string text));
                Assert.Equal(halfVoltCounts.ToString(), text);

                // 1024 samples of 2.56 us hold 2.6 periods of 1 kHz: whole periods average out.
                Assert.True(scope.GetParam("AverageValueChanA", out float average));
                Assert.InRange(average, -peak / 6, peak / 6);
            }
            finally
            {
                scope.Close();
            }
            Assert.False(scope.IsOpen);
        }

        [Fact]
        public void ASecondScopeFindsNoUnitWhileTheOnlyOneIsOpen()
        {
            PicoScopeDevice first = new PicoScopeDevice();
            first.Open();
            PicoScopeDevice second = new PicoScopeDevice();
            try
            {
                second.Open();
                Assert.False(second.IsOpen);
                Assert.False(second.GetParam("PeakValueChanA", out float peak));
                Assert.True(float.IsNaN(peak));
            }
            finally
            {
                first.Close();
            }
            second.Open();
            Assert.True(second.IsOpen);
            second.Close();
        }
    }
}
