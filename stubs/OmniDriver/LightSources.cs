// Stands in for the spectrometer driver's native light-source objects: LightSource (the lamp
// modules of a spectrometer accessory), UV_VIS_LightSource (a deuterium/tungsten lamp driven by
// two digital potentiometers) and LS450_Functions with LS450Coefficients (an LS-450 pulsed-LED
// source whose oxygen and temperature coefficients live in its EEPROM).
namespace OmniDriver
{
    public unsafe struct LightSource
    {
        public const int ModuleCount = 2;
        const int MaxSources = 4;
        public const double IntensityMinimum = 0.0, IntensityMaximum = 1.0;

        fixed short _enable[ModuleCount * MaxSources];
        fixed double _intensity[ModuleCount * MaxSources];

        public LightSource* Construct()
        {
            this = new LightSource();
            fixed (LightSource* self = &this) return self;
        }

        public void copy(LightSource* source) { this = *source; }
        public void Copy(LightSource* source) { this = *source; }

        public int getLightSourceModuleCount() { return ModuleCount; }

        /// <summary>Module 0 holds one lamp, module 1 three.</summary>
        public int getLightSourceCount(int module)
        {
            // These counts are fixed in this stub; the driver reports the lamps of the accessory
            // that is actually attached.
            return module == 0 ? 1 : module == 1 ? 3 : 0;
        }

        int Slot(int module, int source)
        {
            return source >= 0 && source < getLightSourceCount(module) ? module * MaxSources + source : -1;
        }

        public void setLightSourceEnable(int module, int source, short enable)
        {
            int i = Slot(module, source);
            if (i >= 0) _enable[i] = (short)(enable != 0 ? 1 : 0);
        }

        public short getLightSourceEnable(int module, int source)
        {
            int i = Slot(module, source);
            return i >= 0 ? _enable[i] : (short)0;
        }

        /// <summary>The intensity is a fraction of full output; the lamp driver clamps it.</summary>
        public void setLightSourceIntensity(int module, int source, double intensity)
        {
            int i = Slot(module, source);
            if (i >= 0)
                _intensity[i] = intensity < IntensityMinimum ? IntensityMinimum : intensity > IntensityMaximum ? IntensityMaximum : intensity;
        }

        public double getLightSourceIntensity(int module, int source)
        {
            int i = Slot(module, source);
            return i >= 0 ? _intensity[i] : 0.0;
        }
    }

    public unsafe struct UV_VIS_LightSource
    {
        // Two 8-bit digital potentiometers: POT 0 sets the UV lamp, POT 1 the visible lamp.
        public const int POTMinimum = 0, POTMaximum = 255, POTIncrement = 1;
        public const int PowerUpPOTValue = 128;
        const int UVPot = 0, VisPot = 1;

        fixed int _pot[2];
        short _lampOn, _visLampOn;

        public UV_VIS_LightSource* Construct()
        {
            this = new UV_VIS_LightSource();
            setPowerUpPOTValues();
            fixed (UV_VIS_LightSource* self = &this) return self;
        }

        public void copy(UV_VIS_LightSource* source) { this = *source; }

        /// <summary>Returns both potentiometers to the values the lamp takes at power up.</summary>
        public void setPowerUpPOTValues()
        {
            _pot[UVPot] = PowerUpPOTValue;
            _pot[VisPot] = PowerUpPOTValue;
        }

        public void setPOTValue(int pot, int value)
        {
            if (pot != UVPot && pot != VisPot) return;
            value = value < POTMinimum ? POTMinimum : value > POTMaximum ? POTMaximum : value;
            _pot[pot] = value - value % POTIncrement;
        }

        public void setLampOn(short on) { _lampOn = (short)(on != 0 ? 1 : 0); }
        public short isLampOn() { return _lampOn; }
        public void setVisLampOn(short on) { _visLampOn = (short)(on != 0 ? 1 : 0); }
        public short isVisLampOn() { return _visLampOn; }

        public void setVisLampIntensity(short intensity) { setPOTValue(VisPot, intensity); }
        public short getVisLampIntensity() { return (short)_pot[VisPot]; }
        public void setUVLampIntensity(short intensity) { setPOTValue(UVPot, intensity); }
        public short getUVLampIntensity() { return (short)_pot[UVPot]; }

        public int getLampIntensityMinimum() { return POTMinimum; }
        public int getLampIntensityMaximum() { return POTMaximum; }
        public int getLampIntensityIncrement() { return POTIncrement; }
    }

    public unsafe struct LS450Coefficients
    {
        double _temperature0, _temperature1;
        double _ioNo, _io0, _io1, _io2;
        double _kNo, _k0, _k1, _k2;
        double _k1No, _k10, _k11, _k12;
        double _k2No, _k20, _k21, _k22;

        public LS450Coefficients* Construct()
        {
            this = new LS450Coefficients();
            fixed (LS450Coefficients* self = &this) return self;
        }

        public void copy(LS450Coefficients* source) { this = *source; }

        public double getTemperatureCalibrationConstant0() { return _temperature0; }
        public void setTemperatureCalibrationConstant0(double t) { _temperature0 = t; }
        public double getTemperatureCalibrationConstant1() { return _temperature1; }
        public void setTemperatureCalibrationConstant1(double t) { _temperature1 = t; }

        public double geto2_IO_No() { return _ioNo; }
        public void seto2_IO_No(double o2) { _ioNo = o2; }
        public double geto2_IO_0() { return _io0; }
        public void seto2_IO_0(double o2) { _io0 = o2; }
        public double geto2_IO_1() { return _io1; }
        public void seto2_IO_1(double o2) { _io1 = o2; }
        public double geto2_IO_2() { return _io2; }
        public void seto2_IO_2(double o2) { _io2 = o2; }

        public double geto2_K_No() { return _kNo; }
        public void seto2_K_No(double o2) { _kNo = o2; }
        public double geto2_K_0() { return _k0; }
        public void seto2_K_0(double o2) { _k0 = o2; }
        public double geto2_K_1() { return _k1; }
        public void seto2_K_1(double o2) { _k1 = o2; }
        public double geto2_K_2() { return _k2; }
        public void seto2_K_2(double o2) { _k2 = o2; }

        public double geto2_K1_No() { return _k1No; }
        public void seto2_K1_No(double o2) { _k1No = o2; }
        public double geto2_K1_0() { return _k10; }
        public void seto2_K1_0(double o2) { _k10 = o2; }
        public double geto2_K1_1() { return _k11; }
        public void seto2_K1_1(double o2) { _k11 = o2; }
        public double geto2_K1_2() { return _k12; }
        public void seto2_K1_2(double o2) { _k12 = o2; }

        public double geto2_K2_No() { return _k2No; }
        public void seto2_K2_No(double o2) { _k2No = o2; }
        public double geto2_K2_0() { return _k20; }
        public void seto2_K2_0(double o2) { _k20 = o2; }
        public double geto2_K2_1() { return _k21; }
        public void seto2_K2_1(double o2) { _k21 = o2; }
        public double geto2_K2_2() { return _k22; }
        public void seto2_K2_2(double o2) { _k22 = o2; }
    }

    /// <summary>
    /// The LS-450's control functions. setLS450Coefficients names the coefficient object that
    /// loads and saves go to and from; the device's EEPROM holds the LED mode and one set of
    /// coefficients.
    /// </summary>
    public unsafe struct LS450_Functions
    {
        short _ledMode;
        LS450Coefficients* _coefficients;
        short _eepromLedMode;
        LS450Coefficients _eeprom;

        public LS450_Functions* Construct()
        {
            this = new LS450_Functions();
            fixed (LS450_Functions* self = &this) return self;
        }

        public void copy(LS450_Functions* source) { this = *source; }

        public void setLEDMode(short mode) { _ledMode = mode; }

        public void setLS450Coefficients(LS450Coefficients* coefficients) { _coefficients = coefficients; }

        /// <summary>Takes the coefficient object and writes it with the LED mode to the EEPROM.</summary>
        public void setAllLS450Info(LS450Coefficients* coefficients)
        {
            _coefficients = coefficients;
            saveInfo();
        }

        public void saveInfo()
        {
            _eepromLedMode = _ledMode;
            if (_coefficients != null) _eeprom = *_coefficients;
        }

        public void loadInfo()
        {
            _ledMode = _eepromLedMode;
            loadLS450CoefficientsFromEEPROM();
        }

        public void loadLS450CoefficientsFromEEPROM()
        {
            if (_coefficients != null) *_coefficients = _eeprom;
        }
    }
}
