/*
 * Tests USB2000SpectrometerDevice against simulated spectrometers. GetDevices refills a
 * process-wide list, so this class shares a collection with the power meter tests. With automatic
 * integration, GetSpectrum changes the integration time until the peak count lies inside the
 * model's band, then reports the peak through SpectrometerDataAvailable. The tests cover that
 * search at three boxcar widths, manual mode, the GetParam peak names, closing, and a spectrum
 * whose line falls on the dark pixel.
 */
using System;
using System.Threading.Tasks;
using CommsLibrary;
using OmniDriver;
using Xunit;

namespace Tests
{
    /// <summary>USB2000SpectrometerDevice keeps one list for the process, so these run in turn.</summary>
    [Collection("PowerMeterAndSpectrometer")]
    public class SpectrometerTests
    {
        [Fact]
        public void GetSpectrumSearchesTheIntegrationTimeAndReportsThePeak()
        {
            USB2000SpectrometerDevice.GetDevices();
            Assert.Equal(new[] { "USB2G14071", "USB4F08231" }, USB2000SpectrometerDevice.DeviceList.Keys);
            USB2000SpectrometerDevice usb2000 = new USB2000SpectrometerDevice("USB2G14071");
            usb2000.Open();
            Assert.True(usb2000.IsOpen);
            double[] wavelengths = null, shown = null;
            string peakText = null;
            // The handler keeps the wavelengths, the shown values and the peak text from the last
            // report so the asserts below can inspect them.
            usb2000.SpectrometerDataAvailable += (x, y, name, peak, index, count) =>
            {
                wavelengths = x;
                shown = y;
                peakText = peak;
            };

            // Band 500..2500 counts: the first 20 ms spectrum is inside it.
            usb2000.GetSpectrum();
            // integrate_time is in milliseconds here.
            Assert.Equal(20, usb2000.integrate_time);
            int countAt20 = usb2000.peakCount;
            Assert.InRange(countAt20, 500, 2500);
            Assert.InRange(usb2000.peakWavelength, 531, 533);
            // peakWavelength is the wavelength at peakIndex, cast to float.
            Assert.Equal(usb2000.peakWavelength, (float)wavelengths[usb2000.peakIndex]);
            // The peak text is the whole-number part of the wavelength, so 532.4 nm would show as
            // "532".
            Assert.Equal(((int)usb2000.peakWavelength).ToString(), peakText);
            // The shown values are not raw counts: the peak is shown as exactly 800 and the dark
            // pixel as 0, whatever count was measured.
            Assert.Equal(800, shown[usb2000.peakIndex], 6);
            Assert.Equal(0, shown[20]);

            // A sharper line is above the band at 20 ms: 1 ms steps down until inside it.
            usb2000.boxcar = 0;
            usb2000.GetSpectrum();
            Assert.InRange(usb2000.integrate_time, 2, 19);
            Assert.InRange(usb2000.peakCount, 500, 2500);
            // A wide boxcar keeps it below: 20 ms steps up to 80 and no further.
            usb2000.boxcar = 200;
            usb2000.GetSpectrum();
            Assert.Equal(80, usb2000.integrate_time);
            Assert.True(usb2000.peakCount < 500);

            // With automatic integration off, the 10 ms setting is kept. The count should be about
            // half the 20 ms count: if countAt20 is 1200, the allowed range is 595 to 605.
            usb2000.auto_integrate = false;
            usb2000.boxcar = 15;
            usb2000.integrate_time = 10;
            usb2000.GetSpectrum();
            Assert.Equal(10, usb2000.integrate_time);
            Assert.InRange(usb2000.peakCount, countAt20 / 2 - 5, countAt20 / 2 + 5);

            usb2000.Close();
            Assert.False(usb2000.IsOpen);
            shown = null;
            // After Close, GetSpectrum raises no event, so shown stays null.
            usb2000.GetSpectrum();
            Assert.Null(shown);
        }

        [Fact]
        public void GetParamReadsThePeakOfTheUsb4000()
        {
            USB2000SpectrometerDevice.GetDevices();
            USB2000SpectrometerDevice usb4000 = new USB2000SpectrometerDevice("USB4F08231");
            // The second serial in the list has DeviceInstance 1.
            Assert.Equal(1, usb4000.DeviceInstance);
            usb4000.Open();

            // The virtual USB4000 looks at a 632.8 nm line; its band is 10000..50000 counts.
            Assert.True(usb4000.GetParam("PeakWavelength", out float wavelength));
            Assert.InRange(wavelength, 632.3f, 633.3f);
            Assert.True(usb4000.GetParam("PeakIndex", out int index));
            Assert.Equal(usb4000.peakIndex, index);
            Assert.True(usb4000.GetParam("PeakCount", out string count));
            Assert.InRange(int.Parse(count), 10000, 50000);
            Assert.Equal(usb4000.peakCount.ToString(), count);
            usb4000.Close();
            Assert.False(usb4000.IsOpen);

            // A serial that the scan did not find gives Connected false without being opened.
            Assert.False(new USB2000SpectrometerDevice("USB2X99999").Connected);
        }

        [Fact]
        public void GetSpectrumEndsWithoutAReportWhenTheDarkPixelIsLit()
        {
            USB2000SpectrometerDevice.GetDevices();
            USB2000SpectrometerDevice usb4000 = new USB2000SpectrometerDevice("USB4F08231");
            usb4000.Open();
            bool reported = false;
            usb4000.SpectrometerDataAvailable += (x, y, name, peak, index, count) => reported = true;
            // LineNanometres is static, so the original line is saved here and put back in
            // finally.
            double line = SimulatedSpectrometers.LineNanometres[1];
            // The line falls on pixel 20, the dark reference: every other pixel lies far below it.
            SimulatedSpectrometers.LineNanometres[1] = SimulatedSpectrometers.Wavelength(1, 20);
            try
            {
                // GetSpectrum runs on a task with a 10 s limit, so a search that never ends fails
                // the test instead of hanging it.
                Assert.True(Task.Run(() => usb4000.GetSpectrum()).Wait(10000));
                Assert.False(reported);
            }
            finally
            {
                SimulatedSpectrometers.LineNanometres[1] = line;
                usb4000.Close();
            }
        }
    }
}
