// Stands in for the spectrometer driver itself: Wrapper, its native driver object, which opens
// the attached spectrometers and reads their spectra, and WrapperExtensions, its spectrometer-wide
// extras (channels, saturation level, raw mode). Two spectrometers are simulated: a USB2000 and a
// USB4000, each looking at one laser line. A pixel counts a dark level plus the line, both growing
// with the integration time, up to the ceiling of the detector's ADC; the boxcar width then
// averages each pixel with that many neighbours on either side.
using System;

namespace OmniDriver
{
    /// <summary>The attached spectrometers; the laser line each one sees may be moved.</summary>
    public static class SimulatedSpectrometers
    {
        public const int Count = 2;

        public static readonly string[] Names = { "USB2000", "USB4000" };
        public static readonly string[] SerialNumbers = { "USB2G14071", "USB4F08231" };
        public static readonly int[] Pixels = { 2048, 3648 };
        public static readonly int[] AdcCeiling = { 4095, 65535 };
        // Wavelength of pixel i in nm: c0 + c1 i + c2 i^2.
        public static readonly double[,] Calibration = { { 339.5, 0.3718, -1.6e-5 }, { 177.2, 0.2155, -7.0e-6 } };
        public static readonly double[] LineNanometres = { 532.0, 632.8 };
        public static readonly double[] LineWidthNanometres = { 1.2, 1.0 };
        // Counts per millisecond of integration at the line's centre.
        public static readonly double[] LineRate = { 150.0, 2500.0 };
        public static readonly double[] DarkOffset = { 90.0, 1500.0 };
        public static readonly double[] DarkRate = { 0.05, 1.0 };

        public static double Wavelength(int spectrometer, int pixel)
        {
            return Calibration[spectrometer, 0] + pixel * (Calibration[spectrometer, 1] + pixel * Calibration[spectrometer, 2]);
        }

        public static double RawCounts(int spectrometer, int pixel, double milliseconds)
        {
            double offset = (Wavelength(spectrometer, pixel) - LineNanometres[spectrometer]) / LineWidthNanometres[spectrometer];
            double counts = DarkOffset[spectrometer] + DarkRate[spectrometer] * milliseconds
                + LineRate[spectrometer] * milliseconds * Math.Exp(-0.5 * offset * offset);
            return Math.Min(AdcCeiling[spectrometer], Math.Floor(counts));
        }
    }

    public unsafe struct Wrapper
    {
        const int Count = SimulatedSpectrometers.Count, TextLength = 16;
        public const int IntegrationMinimum = 1000, IntegrationMaximum = 65000000, DefaultIntegration = 100000;

        short _opened;
        fixed int _integrationMicros[Count];
        fixed int _boxcar[Count];
        fixed int _triggerMode[Count];
        fixed sbyte _names[Count * TextLength];
        fixed sbyte _serialNumbers[Count * TextLength];

        public Wrapper()
        {
            fixed (sbyte* names = _names, serials = _serialNumbers)
            {
                for (int i = 0; i < Count; i++)
                {
                    _integrationMicros[i] = DefaultIntegration;
                    Put(names + i * TextLength, SimulatedSpectrometers.Names[i]);
                    Put(serials + i * TextLength, SimulatedSpectrometers.SerialNumbers[i]);
                }
            }
        }

        static void Put(sbyte* text, string value)
        {
            int n = Math.Min(value.Length, TextLength - 1);
            for (int i = 0; i < n; i++) text[i] = (sbyte)value[i];
            text[n] = 0;
        }

        bool IsOpen(int index) { return _opened != 0 && index >= 0 && index < Count; }

        public int openAllSpectrometers()
        {
            _opened = 1;
            return Count;
        }

        public void closeAllSpectrometers() { _opened = 0; }

        /// <summary>Null-terminated ASCII held by this object; null for a spectrometer that is not open.</summary>
        public sbyte* getName(int index)
        {
            if (!IsOpen(index)) return null;
            fixed (sbyte* names = _names) return names + index * TextLength;
        }

        public sbyte* getSerialNumber(int index)
        {
            if (!IsOpen(index)) return null;
            fixed (sbyte* serials = _serialNumbers) return serials + index * TextLength;
        }

        public void setExternalTriggerMode(int index, int mode)
        {
            if (IsOpen(index)) _triggerMode[index] = mode;
        }

        public void setIntegrationTime(int index, int microseconds)
        {
            if (IsOpen(index))
                _integrationMicros[index] = microseconds < IntegrationMinimum ? IntegrationMinimum : microseconds > IntegrationMaximum ? IntegrationMaximum : microseconds;
        }

        public void setBoxcarWidth(int index, int width)
        {
            if (IsOpen(index)) _boxcar[index] = width < 0 ? 0 : width;
        }

        public int getNumberOfPixels(int index)
        {
            return IsOpen(index) ? SimulatedSpectrometers.Pixels[index] : 0;
        }

        /// <summary>Fills getNumberOfPixels(index) values.</summary>
        public void getWavelengths(int index, double* wavelengths)
        {
            int pixels = getNumberOfPixels(index);
            for (int i = 0; i < pixels; i++)
                wavelengths[i] = SimulatedSpectrometers.Wavelength(index, i);
        }

        /// <summary>Fills getNumberOfPixels(index) values.</summary>
        public void getSpectrum(int index, double* spectrum)
        {
            int pixels = getNumberOfPixels(index);
            if (pixels == 0) return;
            double milliseconds = _integrationMicros[index] / 1000.0;
            double[] raw = new double[pixels];
            for (int i = 0; i < pixels; i++)
                raw[i] = SimulatedSpectrometers.RawCounts(index, i, milliseconds);
            int width = _boxcar[index];
            for (int i = 0; i < pixels; i++)
            {
                int from = Math.Max(0, i - width), to = Math.Min(pixels - 1, i + width);
                double sum = 0;
                for (int j = from; j <= to; j++) sum += raw[j];
                spectrum[i] = sum / (to - from + 1);
            }
        }
    }

    /// <summary>
    /// Each spectrometer has one channel and saturates at its ADC ceiling until told otherwise.
    /// demonstrateBrilanorSpectrometer turns spectrometer 0 into a four-channel Brilanor with
    /// channels 0, 1 and 3 enabled. Only an enabled channel yields a valid spectrum.
    /// </summary>
    public unsafe struct WrapperExtensions
    {
        const int Count = SimulatedSpectrometers.Count;
        public const int BrilanorChannels = 4, BrilanorEnabledChannels = 0b1011;

        fixed int _saturation[Count];
        short _rawMode, _brilanor;

        public WrapperExtensions* Construct()
        {
            this = new WrapperExtensions();
            for (int i = 0; i < Count; i++) _saturation[i] = SimulatedSpectrometers.AdcCeiling[i];
            fixed (WrapperExtensions* self = &this) return self;
        }

        public void copy(WrapperExtensions* source) { this = *source; }

        static bool Exists(int spectrometer) { return spectrometer >= 0 && spectrometer < Count; }

        public int getNumberOfChannels(int spectrometer)
        {
            if (!Exists(spectrometer)) return 0;
            return _brilanor != 0 && spectrometer == 0 ? BrilanorChannels : 1;
        }

        public short isChannelEnabled(int spectrometer, int channel)
        {
            if (channel < 0 || channel >= getNumberOfChannels(spectrometer)) return 0;
            if (_brilanor != 0 && spectrometer == 0) return (short)((BrilanorEnabledChannels >> channel) & 1);
            return 1;
        }

        public int getNumberOfEnabledChannels(int spectrometer)
        {
            int enabled = 0;
            for (int channel = 0; channel < getNumberOfChannels(spectrometer); channel++)
                enabled += isChannelEnabled(spectrometer, channel);
            return enabled;
        }

        public short isSpectrumValid(int spectrometer, int channel) { return isChannelEnabled(spectrometer, channel); }
        public short isSpectrumValid(int spectrometer) { return isSpectrumValid(spectrometer, 0); }

        public int getSaturationIntensity(int spectrometer)
        {
            return Exists(spectrometer) ? _saturation[spectrometer] : 0;
        }

        /// <summary>1 if taken; 0 for an unknown spectrometer or a level outside 1..ADC ceiling.</summary>
        public short setSaturationIntensity(int spectrometer, int saturationIntensity)
        {
            if (!Exists(spectrometer) || saturationIntensity < 1 || saturationIntensity > SimulatedSpectrometers.AdcCeiling[spectrometer])
                return 0;
            _saturation[spectrometer] = saturationIntensity;
            return 1;
        }

        /// <summary>1 when raw mode is switched on, 0 when it already was.</summary>
        public short enableRawSpectrumMode()
        {
            if (_rawMode != 0) return 0;
            _rawMode = 1;
            return 1;
        }

        public void disableRawSpectrumMode() { _rawMode = 0; }

        public void demonstrateBrilanorSpectrometer() { _brilanor = 1; }
    }
}
