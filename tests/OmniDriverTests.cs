using System;
using System.Linq;
using System.Threading;
using OmniDriver;
using Xunit;

namespace Tests
{
    public unsafe class OmniDriverTests
    {
        // Light sources

        [Fact]
        public void LightSourceModulesEnableAndClampIntensityPerSource()
        {
            using (var net = new NETLightSource())
            using (var cco = new CCoLightSource())
            {
                Assert.Equal(2, net.getLightSourceModuleCount());
                Assert.Equal(3, cco.getLightSourceCount(1));
                net.setLightSourceEnable(1, 2, 1);
                net.setLightSourceIntensity(1, 2, 1.7);
                net.setLightSourceIntensity(0, 3, 0.5);   // module 0 has one lamp only
                Assert.Equal(1, net.getLightSourceEnable(1, 2));
                Assert.Equal(1.0, net.getLightSourceIntensity(1, 2));
                Assert.Equal(0.0, net.getLightSourceIntensity(0, 3));
                cco.setLightSourceIntensity(0, 0, -0.2);
                cco.setLightSourceIntensity(1, 0, 0.25);
                Assert.Equal(0.0, cco.getLightSourceIntensity(0, 0));
                Assert.Equal(0.25, cco.getLightSourceIntensity(1, 0));
                Assert.Equal(0, cco.getLightSourceEnable(1, 2));
            }
        }

        [Fact]
        public void UvVisLampPotentiometersClampAndReturnToPowerUpValues()
        {
            using (var lamp = new CCoUV_VIS_LightSource())
            {
                lamp.setLampOn(1);
                Assert.Equal(1, lamp.isLampOn());
                Assert.Equal(0, lamp.isVisLampOn());
                int max = lamp.getLampIntensityMaximum();
                lamp.setUVLampIntensity((short)(max + 40));
                lamp.setPOTValue(1, 30);
                Assert.Equal(max, lamp.getUVLampIntensity());
                Assert.Equal(30, lamp.getVisLampIntensity());
                lamp.setPowerUpPOTValues();
                Assert.Equal(lamp.getUVLampIntensity(), lamp.getVisLampIntensity());
                Assert.NotEqual(30, lamp.getVisLampIntensity());
            }
        }

        [Fact]
        public void Ls450CoefficientsSavedToEepromLoadIntoAnotherCoefficientSet()
        {
            using (var functions = new CCoLS450_Functions())
            using (var written = new CCoLS450Coefficients())
            using (var read = new CCoLS450Coefficients())
            {
                written.setTemperatureCalibrationConstant0(-12.5);
                written.seto2_K1_2(0.0031);
                written.seto2_IO_No(4100);
                functions.setLEDMode(2);
                functions.setAllLS450Info(written);
                written.seto2_K1_2(9);                     // after the save: stays out of the EEPROM

                functions.setLS450Coefficients(read);
                functions.loadLS450CoefficientsFromEEPROM();
                Assert.Equal(-12.5, read.getTemperatureCalibrationConstant0());
                Assert.Equal(0.0031, read.geto2_K1_2());
                Assert.Equal(4100, read.geto2_IO_No());

                read.seto2_K2_0(7);
                functions.saveInfo();
                functions.setLS450Coefficients(written);
                functions.loadInfo();
                Assert.Equal(7, written.geto2_K2_0());
                Assert.Equal(0.0031, written.geto2_K1_2());
            }
        }

        // Digital and analog I/O

        [Fact]
        public void GpioPinReadsItsValueOnlyAsAnOutputWithoutMux()
        {
            using (var gpio = new NETGPIO())
            using (var bits = new NETBitSet())
            {
                Assert.Equal(10, gpio.getNumberOfPins());
                Assert.Equal(16, gpio.getTotalGPIOBits());
                for (int pin = 0; pin < 4; pin++) bits.getPointerToUnmanagedObject()->set(pin, true);
                gpio.setDirectionAllBits(bits);             // pins 0-3 outputs
                gpio.setValueBitmask(0x3FF);                // all ten driven high
                gpio.setMuxBit(2, 1);                       // pin 2 to its alternate function
                gpio.setValueBit(3, 0);
                Assert.Equal(new[] { 1, 1, 0, 0, 0 }, Enumerable.Range(0, 5).Select(gpio.getValueBit));

                bits.getPointerToUnmanagedObject()->set(1, false);
                gpio.setValueAllBits(bits);                 // 0, 2, 3 high; 1 low
                gpio.setMuxBitmask(0);
                gpio.setDirectionBit(9, 1);
                Assert.Equal(new[] { 1, 0, 1, 1 }, Enumerable.Range(0, 4).Select(gpio.getValueBit));
                Assert.Equal(0, gpio.getValueBit(9));
                gpio.setMuxAllBits(bits);
                Assert.Equal(0, gpio.getValueBit(0));
            }
        }

        [Fact]
        public void IndyModulesCalibrateCurrentOutputsAndReadGpioLines()
        {
            using (var indy = new NETIndy())
            {
                Assert.Equal(2, indy.getNumberOfIndyModules());
                Assert.Equal(4, indy.getNumberOfVoltageInputs(1));
                Assert.Equal(0, indy.getNumberOfCurrentOutputs(2));
                Assert.Equal(4095, indy.getCurrentOutputMaximumCounts(0, 1));
                Assert.Equal(0, indy.getVoltageOutputMaximumCounts(0, 2));
                Assert.Equal(819, indy.getCurrentOutputCalibration4mA(1, 0));
                indy.setCurrentOutputCalibration20mA(1, 0, 5000);   // beyond the DAC
                Assert.Equal(4095, indy.getCurrentOutputCalibration20mA(1, 0));

                indy.setExcitationVoltage(0, 1, 2.5f);
                indy.setExcitationEnable(0, 1, 1);
                Assert.Equal(2.5f, indy.getExcitationVoltage(0, 1));
                Assert.Equal(1, indy.getExcitationEnable(0, 1));
                Assert.Equal(0, indy.getExcitationEnable(1, 1));

                indy.setIndyGPIOConfiguration(0, 0x0F, 0x03, 0x01); // lines 0,1 outputs: 0 high, 1 low
                indy.setIndyGPIOOutputValues(0, 0x06, 0x06);        // line 1 high; line 2 is an input
                Assert.Equal(0x03, indy.getIndyGPIOOutputEnables(0));
                Assert.Equal(0x07, indy.getIndyGPIOOutputValues(0));
                Assert.Equal(0xFF, indy.getIndyGPIOInputValues(0));
                indy.setIndyGPIOOutputValues(0, 0x01, 0);
                Assert.Equal(0xFE, indy.getIndyGPIOInputValues(0));
                Assert.Equal(0xFF, indy.getIndyGPIOInputValues(1));
            }
        }

        [Fact]
        public void CurrentOutConvertsDacCountsOverItsRangeToMilliamps()
        {
            using (var current = new NETCurrentOut())
            {
                int min = current.getDACMinimum(), max = current.getDACMaximum();
                Assert.Equal(1, current.getDACIncrement());
                Assert.Equal(0.0, current.analogOutCountsToMilliamps(min));
                Assert.Equal(20.0, current.analogOutCountsToMilliamps(max), 9);
                Assert.Equal(10.0, current.analogOutCountsToMilliamps((min + max) / 2), 2);
            }
        }

        // Acquisition settings

        [Fact]
        public void DataBufferFillsWhileAcquiringUpToItsCapacity()
        {
            using (var buffer = new NETDataBuffer())
            {
                buffer.setBufferCapacity(buffer.getBufferCapacityMaximum() + 1);
                Assert.Equal(buffer.getBufferCapacityMaximum(), buffer.getBufferCapacity());
                buffer.setBufferCapacity(0);
                Assert.Equal(buffer.getBufferCapacityMinimum(), buffer.getBufferCapacity());

                buffer.setBufferCapacity(3);
                Thread.Sleep(50);
                Assert.Equal(0, buffer.getNumberOfElements());
                buffer.startAcquisition();
                Thread.Sleep(100);
                Assert.Equal(3, buffer.getNumberOfElements());
                buffer.clearBuffer();
                buffer.abortAcquisition();
                Assert.InRange(buffer.getNumberOfElements(), 0, 1);
                buffer.setBufferCapacity(40);
                Thread.Sleep(50);
                Assert.InRange(buffer.getNumberOfElements(), 0, 1);
            }
        }

        [Fact]
        public void TriggerDelayAndStrobeConvertCountsToMicrosecondsWithinTheirLimits()
        {
            using (var delay = new NETExternalTriggerDelay())
            using (var strobe = new CCoSingleStrobe())
            {
                Assert.Equal(0, delay.getExternalTriggerDelayMinimum());
                Assert.Equal(1, delay.getExternalTriggerDelayIncrement());
                Assert.Equal(0.5, delay.triggerDelayCountsToMicroseconds(1));
                Assert.Equal(16383.5, delay.triggerDelayCountsToMicroseconds(delay.getExternalTriggerDelayMaximum()));
                delay.setExternalTriggerDelay(100);

                strobe.setSingleStrobeHigh(strobe.getSingleStrobeMaximum() + 5);
                strobe.setSingleStrobeLow(-3);
                Assert.Equal(strobe.getSingleStrobeMaximum(), strobe.getSingleStrobeHigh());
                Assert.Equal(strobe.getSingleStrobeMinimum(), strobe.getSingleStrobeLow());
                Assert.Equal(1, strobe.getSingleStrobeIncrement());
                Assert.Equal(25.0, strobe.getSingleStrobeCountsToMicros(100));
            }
        }

        [Fact]
        public void HighGainDefaultIsReportedOnlyOnceSet()
        {
            using (var gain = new NETHighGainMode())
            {
                Assert.Equal(0, gain.hasHighGainDefault());
                gain.setHighGain(1);
                Assert.Equal(0, gain.hasHighGainDefault());
                gain.setHighGainDefault(5);
                Assert.Equal(1, gain.hasHighGainDefault());
                Assert.Equal(1, gain.getHighGainDefault());
            }
        }

        // Detector

        [Fact]
        public void DetectorLensTemperatureAndBenchShutter()
        {
            using (var detector = new NETDetector())
            using (var temperature = new NETDetectorTemperature())
            using (var bench = new CCoSTSBench())
            {
                Assert.Equal(1, detector.isDefined());
                Assert.Equal(0, detector.isLensInstalled());
                detector.setLensInstalled(1);
                Assert.Equal(1, detector.isLensInstalled());

                double first = temperature.getDetectorTemperatureCelsius();
                Thread.Sleep(200);
                double later = temperature.getDetectorTemperatureCelsius();
                Assert.InRange(first, 24.0, 25.0);
                Assert.True(later < first);
                Assert.True(later > -10.0);

                Assert.Equal(1, bench.isDefined());
                Assert.Equal(0, bench.hasShutter());
                bench.setUsableShutter(1);
                Assert.Equal(1, bench.hasShutter());
            }
        }

        // Calibration

        [Fact]
        public void CollectionAreaAndStrayLightPerChannel()
        {
            using (var irradiance = new NETIrradianceCalibrationFactor())
            using (var stray = new CCoStrayLightCorrection())
            {
                Assert.Equal(0, irradiance.hasCollectionArea());
                irradiance.setCollectionArea(0.119);
                Assert.Equal(1, irradiance.hasCollectionArea());
                Assert.Equal(0.119, irradiance.getCollectionArea());

                stray.setStrayLight(0.02, 3);
                stray.setStrayLight(0.5, 8);                // no channel 8
                Assert.Equal(0.02, stray.getStrayLight(3));
                Assert.Equal(0.0, stray.getStrayLight(2));
                Assert.Equal(0.0, stray.getStrayLight(8));
            }
        }

        // Timing

        [Fact]
        public void TimeStampDeltasFollowTheClockInEveryUnit()
        {
            using (var before = new NETHighResTimeStamp())
            {
                Thread.Sleep(50);
                using (var after = new NETHighResTimeStamp())
                {
                    double ms = after.getMilliTimeDeltaSince(before);
                    Assert.InRange(ms, 45.0, 2000.0);
                    Assert.Equal(ms * 1e6, after.getNanoTimeDeltaSince(before), 3);
                    Assert.Equal(ms * 1e3, after.getMicroTimeDeltaSince(before), 6);
                    Assert.Equal(ms / 1e3, after.getSecondsTimeDeltaSince(before), 9);
                    Assert.Equal(-ms, before.getMilliTimeDeltaSince(after), 9);
                    using (var third = new NETHighResTimeStamp())
                    {
                        Assert.Equal(ms, third.getMilliTimeDelta(before, after), 9);
                        Assert.Equal(ms * 1e6, third.getNanoTimeDelta(before, after), 3);
                        Assert.Equal(ms * 1e3, third.getMicroTimeDelta(before, after), 6);
                        Assert.Equal(ms / 1e3, third.getSecondsTimeDelta(before, after), 9);
                    }
                    Assert.InRange(after.getTimeMillis() - before.getTimeMillis(), 45, 2000);
                }
            }
        }

        // Spectrometer-wide

        [Fact]
        public void WrapperExtensionsChannelsSaturationAndRawMode()
        {
            using (var ext = new CCoWrapperExtensions())
            {
                Assert.Equal(1, ext.getNumberOfChannels(0));
                Assert.Equal(1, ext.isSpectrumValid(1));
                Assert.Equal(0, ext.isSpectrumValid(1, 1));
                Assert.Equal(0, ext.getNumberOfChannels(2));
                ext.demonstrateBrilanorSpectrometer();
                Assert.Equal(4, ext.getNumberOfChannels(0));
                Assert.Equal(3, ext.getNumberOfEnabledChannels(0));
                Assert.Equal(0, ext.isChannelEnabled(0, 2));
                Assert.Equal(0, ext.isSpectrumValid(0, 2));
                Assert.Equal(1, ext.isSpectrumValid(0, 3));
                Assert.Equal(1, ext.getNumberOfChannels(1));

                Assert.Equal(4095, ext.getSaturationIntensity(0));
                Assert.Equal(1, ext.setSaturationIntensity(0, 3800));
                Assert.Equal(0, ext.setSaturationIntensity(0, 5000));
                Assert.Equal(3800, ext.getSaturationIntensity(0));
                Assert.Equal(1, ext.setSaturationIntensity(1, 60000));

                Assert.Equal(1, ext.enableRawSpectrumMode());
                Assert.Equal(0, ext.enableRawSpectrumMode());
                ext.disableRawSpectrumMode();
                Assert.Equal(1, ext.enableRawSpectrumMode());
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
                using (var gpioCopy = new NETGPIO(gpio.getPointerToUnmanagedObject()))
                using (var strobeCopy = new CCoSingleStrobe(strobe.getPointerToUnmanagedObject()))
                using (var coefficientsCopy = new CCoLS450Coefficients(coefficients.getPointerToUnmanagedObject()))
                using (var stampCopy = new NETHighResTimeStamp(stamp.getPointerToUnmanagedObject()))
                {
                    gpio.setValueBit(4, 0);
                    strobe.setSingleStrobeLow(7);
                    coefficients.seto2_K_1(0);
                    Assert.Equal(1, gpioCopy.getValueBit(4));
                    Assert.Equal(40, strobeCopy.getSingleStrobeLow());
                    Assert.Equal(1.25, coefficientsCopy.geto2_K_1());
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
                wrapper.CreateWrapper();
                int count = wrapper.openAllSpectrometers();
                Assert.Equal(2, count);
                var serials = Enumerable.Range(0, count).Select(wrapper.getSerialNumber).ToList();
                Assert.All(serials, s => Assert.False(string.IsNullOrEmpty(s)));
                Assert.Equal(count, serials.Distinct().Count());
                Assert.Equal("USB2000", wrapper.getName(0));
                Assert.Equal("USB4000", wrapper.getName(1));

                wrapper.setExternalTriggerMode(0, 4);
                wrapper.setBoxcarWidth(0, 0);
                Func<int, double[]> peakAndDark = micros =>
                {
                    wrapper.setIntegrationTime(0, micros);
                    double[] s = wrapper.getSpectrum(0);
                    return new[] { s.Max(), s[20], Array.IndexOf(s, s.Max()) };
                };
                double[] at10 = peakAndDark(10000), at20 = peakAndDark(20000);
                Assert.InRange(at10[1], 50, 200);
                Assert.Equal(2.0, (at20[0] - at20[1]) / (at10[0] - at10[1]), 1);
                Assert.Equal(at10[2], at20[2]);
                double[] wl = wrapper.getWavelengths(0);
                Assert.Equal(wrapper.getSpectrum(0).Length, wl.Length);
                Assert.True(wl.Length > 20);
                Assert.InRange(wl[(int)at10[2]], 531.0, 533.0);
                Assert.Equal(4095, peakAndDark(500000)[0]);  // the ADC saturates

                wrapper.setBoxcarWidth(0, 15);
                wrapper.setIntegrationTime(0, 20000);
                Assert.True(wrapper.getSpectrum(0).Max() < at20[0]);

                wrapper.closeAllSpectrometers();
                Assert.Empty(wrapper.getSpectrum(0));
                Assert.Null(wrapper.getSerialNumber(0));
            }
        }
    }
}
