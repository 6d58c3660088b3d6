// Stands in for the spectrometer driver's native detector and calibration objects: Detector,
// DetectorTemperature (a thermoelectrically cooled detector's temperature sensor), STSBench (an
// STS spectrometer's optical bench record), IrradianceCalibrationFactor, StrayLightCorrection,
// and NonlinearityCorrectionProvider, WavelengthCalibrationProvider and Version, which the
// wrappers only construct and copy.
using System;
using System.Diagnostics;

namespace OmniDriver
{
    public unsafe struct Detector
    {
        short _lensInstalled;

        public void Copy(Detector* source) { this = *source; }

        /// <summary>The simulated spectrometer always carries its detector record.</summary>
        public short isDefined() { return 1; }
        public short isLensInstalled() { return _lensInstalled; }
        public void setLensInstalled(short installed) { _lensInstalled = (short)(installed != 0 ? 1 : 0); }
    }

    /// <summary>
    /// The cooler starts when the object is made and pulls the detector from ambient towards its
    /// set point exponentially, by the host clock.
    /// </summary>
    public unsafe struct DetectorTemperature
    {
        public const double AmbientCelsius = 25.0, SetPointCelsius = -10.0, CoolingSeconds = 30.0;

        long _startTicks;

        public DetectorTemperature() { _startTicks = Stopwatch.GetTimestamp(); }

        public void Copy(DetectorTemperature* source) { this = *source; }

        public double getDetectorTemperatureCelsius()
        {
            double seconds = (Stopwatch.GetTimestamp() - _startTicks) / (double)Stopwatch.Frequency;
            return SetPointCelsius + (AmbientCelsius - SetPointCelsius) * Math.Exp(-seconds / CoolingSeconds);
        }
    }

    public unsafe struct STSBench
    {
        short _usableShutter;

        public STSBench* Construct()
        {
            this = new STSBench();
            fixed (STSBench* self = &this) return self;
        }

        public void copy(STSBench* source) { this = *source; }

        /// <summary>The simulated STS always carries its bench record.</summary>
        public short isDefined() { return 1; }
        public void setUsableShutter(short shutter) { _usableShutter = (short)(shutter != 0 ? 1 : 0); }
        public short hasShutter() { return _usableShutter; }
    }

    public unsafe struct IrradianceCalibrationFactor
    {
        double _collectionArea;
        short _hasCollectionArea;

        public void Copy(IrradianceCalibrationFactor* source) { this = *source; }

        public double getCollectionArea() { return _collectionArea; }

        public void setCollectionArea(double area)
        {
            _collectionArea = area;
            _hasCollectionArea = 1;
        }

        public short hasCollectionArea() { return _hasCollectionArea; }
    }

    /// <summary>One stray-light level for each of up to eight channels.</summary>
    public unsafe struct StrayLightCorrection
    {
        public const int Channels = 8;

        fixed double _strayLight[Channels];

        public StrayLightCorrection* Construct()
        {
            this = new StrayLightCorrection();
            fixed (StrayLightCorrection* self = &this) return self;
        }

        public void copy(StrayLightCorrection* source) { this = *source; }

        public double getStrayLight(int channel)
        {
            return channel >= 0 && channel < Channels ? _strayLight[channel] : 0.0;
        }

        public void setStrayLight(double level, int channel)
        {
            if (channel >= 0 && channel < Channels) _strayLight[channel] = level;
        }
    }

    public unsafe struct NonlinearityCorrectionProvider
    {
        public NonlinearityCorrectionProvider* Construct()
        {
            this = new NonlinearityCorrectionProvider();
            fixed (NonlinearityCorrectionProvider* self = &this) return self;
        }

        public void copy(NonlinearityCorrectionProvider* source) { this = *source; }
    }

    public unsafe struct WavelengthCalibrationProvider
    {
        public WavelengthCalibrationProvider* Construct()
        {
            this = new WavelengthCalibrationProvider();
            fixed (WavelengthCalibrationProvider* self = &this) return self;
        }

        public void copy(WavelengthCalibrationProvider* source) { this = *source; }
    }

    public unsafe struct Version
    {
        public Version* Construct()
        {
            this = new Version();
            fixed (Version* self = &this) return self;
        }

        public void copy(Version* source) { this = *source; }
    }
}
