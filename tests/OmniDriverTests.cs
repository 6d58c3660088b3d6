/*
 * Tests the OmniDriver managed wrappers by writing settings through one method and reading them
 * back through the matching getter, grouped by light sources, I/O, acquisition, detector,
 * calibration and spectrometer-wide settings. Every wrapper is created in a using block, so it is
 * disposed when its test ends. One test builds wrappers from another wrapper's native pointer and
 * checks that each copy keeps the values it had when copied. The last test drives NETWrapper from
 * start to finish: it opens every spectrometer, reads spectra at several integration times to
 * check dark level, linearity, peak position, saturation and boxcar smoothing, then closes them
 * and checks that reads come back empty or null.
 */
using System;
using System.Linq;
using System.Threading;
using OmniDriver;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The class is marked unsafe because some tests call methods through the native pointer that
    /// getPointerToUnmanagedObject returns, using the -&gt; operator.
    /// </summary>
    public unsafe class OmniDriverTests
    {
        // Light sources

        [Fact]
        public void LightSourceSettingsReadBackThroughTheirWrappers()
        {
            using (var net = new NETLightSource())
            using (var cco = new CCoLightSource())
            using (var lamp = new CCoUV_VIS_LightSource())
            using (var functions = new CCoLS450_Functions())
            using (var written = new CCoLS450Coefficients())
            using (var read = new CCoLS450Coefficients())
            {
                // Each light-source setter takes the same two leading indices as its getter. The
                // asserts compare doubles exactly, so the values have to come back without any
                // rounding.
                net.setLightSourceEnable(1, 2, 1);
                net.setLightSourceIntensity(1, 2, 0.75);
                // The CCo wrapper is checked at index 0 and the NET wrapper at index 2, so each
                // one is read only at the position it was written.
                cco.setLightSourceIntensity(1, 0, 0.25);
                Assert.Equal(1, net.getLightSourceEnable(1, 2));
                Assert.Equal(0.75, net.getLightSourceIntensity(1, 2));
                Assert.Equal(0.25, cco.getLightSourceIntensity(1, 0));

                // setLampOn takes an int flag, and isLampOn returns that same int rather than a
                // bool.
                lamp.setLampOn(1);
                lamp.setUVLampIntensity(40);
                lamp.setVisLampIntensity(30);
                Assert.Equal(1, lamp.isLampOn());
                Assert.Equal(40, lamp.getUVLampIntensity());
                Assert.Equal(30, lamp.getVisLampIntensity());

                // The value is written into one coefficients object and passed in with
                // setAllLS450Info. A second object is registered with setLS450Coefficients. read
                // holds 0.0031 only after the EEPROM load, so the test depends on this order:
                // store the info, register the target, then load.
                written.seto2_K1_2(0.0031);
                functions.setAllLS450Info(written);
                functions.setLS450Coefficients(read);
                functions.loadLS450CoefficientsFromEEPROM();
                Assert.Equal(0.0031, read.geto2_K1_2());
            }
        }

        // Digital and analog I/O

        [Fact]
        public void DigitalAndAnalogIoSettingsReadBackThroughTheirWrappers()
        {
            using (var gpio = new NETGPIO())
            using (var bits = new NETBitSet())
            using (var indy = new NETIndy())
            {
                // Bits 0 and 2 are set directly on the native bit set before it is handed to the
                // GPIO wrapper.
                bits.getPointerToUnmanagedObject()->set(0, true);
                bits.getPointerToUnmanagedObject()->set(2, true);
                // 0x3FF sets the low ten bits of the direction mask, which covers bits 0 to 3 read
                // below and bit 4 used elsewhere.
                gpio.setDirectionBitmask(0x3FF);
                gpio.setValueAllBits(bits);
                // setValueBit changes only bit 3 and leaves the pattern from setValueAllBits
                // alone. Reading bits 0 to 3 should therefore give 1, 0, 1, 1.
                gpio.setValueBit(3, 1);
                Assert.Equal(new[] { 1, 0, 1, 1 }, Enumerable.Range(0, 4).Select(gpio.getValueBit));

                indy.setExcitationVoltage(0, 1, 2.5f);
                indy.setExcitationEnable(0, 1, 1);
                indy.setCurrentOutputCalibration20mA(1, 0, 4000);
                // Of the three masks, only the second and third are read back here, as the output
                // enables (0x03) and the output values (0x01).
                indy.setIndyGPIOConfiguration(0, 0x0F, 0x03, 0x01);
                Assert.Equal(2.5f, indy.getExcitationVoltage(0, 1));
                Assert.Equal(1, indy.getExcitationEnable(0, 1));
                Assert.Equal(4000, indy.getCurrentOutputCalibration20mA(1, 0));
                Assert.Equal(0x03, indy.getIndyGPIOOutputEnables(0));
                Assert.Equal(0x01, indy.getIndyGPIOOutputValues(0));
            }
        }

        // Acquisition settings and time stamps

        [Fact]
        public void AcquisitionSettingsAndTimeStampsReadBackThroughTheirWrappers()
        {
            using (var buffer = new NETDataBuffer())
            using (var strobe = new CCoSingleStrobe())
            using (var gain = new NETHighGainMode())
            using (var before = new NETHighResTimeStamp())
            {
                // Each wrapper is written once and read back once. This shows that the buffer,
                // strobe and gain settings keep separate state.
                buffer.setBufferCapacity(40);
                strobe.setSingleStrobeHigh(300);
                strobe.setSingleStrobeLow(120);
                gain.setHighGainDefault(1);
                Assert.Equal(40, buffer.getBufferCapacity());
                Assert.Equal(300, strobe.getSingleStrobeHigh());
                Assert.Equal(120, strobe.getSingleStrobeLow());
                Assert.Equal(1, gain.getHighGainDefault());

                // The 5 ms sleep makes the after stamp later than before, so the delta between
                // them cannot be zero.
                Thread.Sleep(5);
                using (var after = new NETHighResTimeStamp())
                using (var third = new NETHighResTimeStamp())
                {
                    // since is after minus before. Swapping the two stamps must give exactly the
                    // negative value.
                    double since = after.getMilliTimeDeltaSince(before);
                    Assert.NotEqual(0.0, since);
                    Assert.Equal(-since, before.getMilliTimeDeltaSince(after));
                    // The two-argument form uses only its arguments, so third's own time does not
                    // change the result.
                    Assert.Equal(since, third.getMilliTimeDelta(before, after));
                }
            }
        }

        // Detector

        [Fact]
        public void DetectorSettingsReadBackThroughTheirWrappers()
        {
            using (var detector = new NETDetector())
            using (var bench = new CCoSTSBench())
            {
                // The detector and the bench take int flags and report them back through is/has
                // getters.
                detector.setLensInstalled(1);
                bench.setUsableShutter(1);
                Assert.Equal(1, detector.isLensInstalled());
                Assert.Equal(1, bench.hasShutter());
            }
        }

        // Calibration

        [Fact]
        public void CalibrationSettingsReadBackThroughTheirWrappers()
        {
            using (var irradiance = new NETIrradianceCalibrationFactor())
            using (var stray = new CCoStrayLightCorrection())
            {
                irradiance.setCollectionArea(0.119);
                // setStrayLight takes the value first and the index second, and getStrayLight
                // reads it back by that index (3).
                stray.setStrayLight(0.02, 3);
                Assert.Equal(0.119, irradiance.getCollectionArea());
                Assert.Equal(0.02, stray.getStrayLight(3));
            }
        }

        // Spectrometer-wide

        [Fact]
        public void SaturationIntensityReadsBackThroughTheWrapperExtensions()
        {
            using (var ext = new CCoWrapperExtensions())
            {
                // setSaturationIntensity returns 1 here, and spectrometer index 1 then reports the
                // value that was stored.
                Assert.Equal(1, ext.setSaturationIntensity(1, 60000));
                Assert.Equal(60000, ext.getSaturationIntensity(1));
            }
        }

        // Copy constructors

        [Fact]
        public void WrapperBuiltFromANativePointerHoldsItsOwnCopyOfTheSource()
        {
            using (var gpio = new NETGPIO())
            using (var strobe = new CCoSingleStrobe())
            using (var coefficients = new CCoLS450Coefficients())
            using (var stamp = new NETHighResTimeStamp())
            {
                gpio.setDirectionBitmask(0x3FF);
                gpio.setValueBit(4, 1);
                strobe.setSingleStrobeLow(40);
                coefficients.seto2_K_1(1.25);
                // Each copy is built from the source's native pointer after the source values were
                // set.
                using (var gpioCopy = new NETGPIO(gpio.getPointerToUnmanagedObject()))
                using (var strobeCopy = new CCoSingleStrobe(strobe.getPointerToUnmanagedObject()))
                using (var coefficientsCopy = new CCoLS450Coefficients(coefficients.getPointerToUnmanagedObject()))
                using (var stampCopy = new NETHighResTimeStamp(stamp.getPointerToUnmanagedObject()))
                {
                    // The sources are changed after copying, yet each copy must still hold its old
                    // value (bit 4 = 1, strobe low 40, coefficient 1.25). So the copies do not
                    // share the sources' native objects.
                    gpio.setValueBit(4, 0);
                    strobe.setSingleStrobeLow(7);
                    coefficients.seto2_K_1(0);
                    Assert.Equal(1, gpioCopy.getValueBit(4));
                    Assert.Equal(40, strobeCopy.getSingleStrobeLow());
                    Assert.Equal(1.25, coefficientsCopy.geto2_K_1());
                    // The copied stamp holds the same instant as its source, so the nanosecond
                    // delta is exactly 0.
                    Assert.Equal(0.0, stampCopy.getNanoTimeDeltaSince(stamp));
                }
            }
        }

        // NETWrapper

        [Fact]
        public void WrapperOpensSpectrometersWhoseCountsFollowIntegrationTime()
        {
            using (var wrapper = new NETWrapper())
            {
                // CreateWrapper is called before any spectrometer is opened.
                wrapper.CreateWrapper();
                int count = wrapper.openAllSpectrometers();
                Assert.Equal(2, count);
                // Serial numbers are fetched by index from 0 to count − 1. Each must be non-empty,
                // and no two may be the same.
                var serials = Enumerable.Range(0, count).Select(wrapper.getSerialNumber).ToList();
                Assert.All(serials, s => Assert.False(string.IsNullOrEmpty(s)));
                Assert.Equal(count, serials.Distinct().Count());
                Assert.Equal("USB2000", wrapper.getName(0));
                Assert.Equal("USB4000", wrapper.getName(1));

                // Trigger mode 4 and a boxcar width of 0 are set before measuring, so the spectra
                // below are unsmoothed.
                wrapper.setExternalTriggerMode(0, 4);
                wrapper.setBoxcarWidth(0, 0);
                // The helper sets the integration time in microseconds, then returns three values:
                // the peak count, pixel 20 (used as the dark level) and the index of the peak.
                Func<int, double[]> peakAndDark = micros =>
                {
                    wrapper.setIntegrationTime(0, micros);
                    double[] s = wrapper.getSpectrum(0);
                    return new[] { s.Max(), s[20], Array.IndexOf(s, s.Max()) };
                };
                double[] at10 = peakAndDark(10000), at20 = peakAndDark(20000);
                // The dark level at 10 ms has to fall between 50 and 200 counts.
                Assert.InRange(at10[1], 50, 200);
                // Linearity check. Dark-subtracted peaks at 20 ms and 10 ms must be in a ratio of
                // 2.0 to one decimal place. For example, a peak of 1100 over a dark of 100 at 10
                // ms should become about 2100 over 100 at 20 ms, since 2000 / 1000 = 2.0.
                Assert.Equal(2.0, (at20[0] - at20[1]) / (at10[0] - at10[1]), 1);
                Assert.Equal(at10[2], at20[2]);
                double[] wl = wrapper.getWavelengths(0);
                // There is one wavelength per pixel, so the two arrays have the same length.
                Assert.Equal(wrapper.getSpectrum(0).Length, wl.Length);
                Assert.True(wl.Length > 20);
                // The peak pixel found at 10 ms must map to a wavelength between 531 and 533 nm.
                Assert.InRange(wl[(int)at10[2]], 531.0, 533.0);
                // At 0.5 s the peak is clipped at 4095, the largest 12-bit value.
                Assert.Equal(4095, peakAndDark(500000)[0]);  // the ADC saturates

                // A boxcar width of 15 averages the sharp peak with its neighbours. The maximum at
                // 20 ms must then be lower than the unsmoothed at20 peak.
                wrapper.setBoxcarWidth(0, 15);
                wrapper.setIntegrationTime(0, 20000);
                Assert.True(wrapper.getSpectrum(0).Max() < at20[0]);

                wrapper.closeAllSpectrometers();
                // After closing, the reads do not throw: the spectrum comes back as an empty array
                // and the serial number as null.
                Assert.Empty(wrapper.getSpectrum(0));
                Assert.Null(wrapper.getSerialNumber(0));
            }
        }
    }
}
