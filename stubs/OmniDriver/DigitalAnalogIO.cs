// Stands in for the spectrometer driver's native I/O objects: GPIO (the spectrometer's
// general-purpose pins) with BitSet (the bit set its all-bits setters take), Indy (the analog and
// digital I/O expansion modules), CurrentOut (the 4-20 mA style current output DAC), and the bus
// objects I2CBus and SPIBus, which the wrappers only copy.
namespace OmniDriver
{
    public unsafe struct BitSet
    {
        internal ulong _bits;

        public void set(int bit, bool value)
        {
            if (bit < 0 || bit >= 64) return;
            if (value) _bits |= 1ul << bit;
            else _bits &= ~(1ul << bit);
        }
    }

    /// <summary>
    /// Ten pins in a 16-bit register. A pin reads back the value it was set to only when it is an
    /// output and not switched to its alternate function (mux); otherwise its line reads low.
    /// </summary>
    public unsafe struct GPIO
    {
        public const int Pins = 10, RegisterBits = 16;
        const int PinMask = (1 << Pins) - 1;

        int _value, _direction, _mux;

        public void Copy(GPIO* source) { this = *source; }

        public int getNumberOfPins() { return Pins; }
        public int getTotalGPIOBits() { return RegisterBits; }

        public int getValueBit(int bit)
        {
            if (bit < 0 || bit >= Pins) return 0;
            int driven = _value & _direction & ~_mux;
            return (driven >> bit) & 1;
        }

        static int SetBit(int word, int bit, short on)
        {
            if (bit < 0 || bit >= Pins) return word;
            return on != 0 ? word | (1 << bit) : word & ~(1 << bit);
        }

        public void setValueAllBits(BitSet bits) { _value = (int)bits._bits & PinMask; }
        public void setValueBitmask(short mask) { _value = mask & PinMask; }
        public void setValueBit(int bit, short on) { _value = SetBit(_value, bit, on); }

        public void setDirectionAllBits(BitSet bits) { _direction = (int)bits._bits & PinMask; }
        public void setDirectionBitmask(short mask) { _direction = mask & PinMask; }
        public void setDirectionBit(int bit, short output) { _direction = SetBit(_direction, bit, output); }

        public void setMuxAllBits(BitSet bits) { _mux = (int)bits._bits & PinMask; }
        public void setMuxBitmask(short mask) { _mux = mask & PinMask; }
        public void setMuxBit(int bit, short alternate) { _mux = SetBit(_mux, bit, alternate); }
    }

    /// <summary>
    /// Two expansion modules, each with 2 voltage outputs (0-5 V), 4 voltage inputs, 2 current
    /// outputs, 2 current inputs, 2 excitation supplies and 8 GPIO lines. The analog outputs are
    /// 12-bit; a current output turns milliamps into counts through its 4 mA and 20 mA calibration
    /// points. GPIO lines that are not enabled as outputs are pulled up and read high.
    /// </summary>
    public unsafe struct Indy
    {
        public const int Modules = 2, VoltageOutputs = 2, VoltageInputs = 4, CurrentOutputs = 2,
            CurrentInputs = 2, Excitations = 2, GPIOLines = 8, MaximumCounts = 4095;
        public const float VoltageOutputFullScale = 5.0f;
        const int GPIOMask = (1 << GPIOLines) - 1;

        fixed int _voltageOut[Modules * VoltageOutputs];
        fixed int _currentOut[Modules * CurrentOutputs];
        fixed short _currentEnable[Modules * CurrentOutputs];
        fixed int _calibration4mA[Modules * CurrentOutputs];
        fixed int _calibration20mA[Modules * CurrentOutputs];
        fixed short _excitationEnable[Modules * Excitations];
        fixed float _excitationVolts[Modules * Excitations];
        fixed int _gpioValues[Modules];
        fixed int _gpioEnables[Modules];

        public Indy()
        {
            // Factory calibration: full scale of the DAC is 20 mA.
            for (int i = 0; i < Modules * CurrentOutputs; i++)
            {
                _calibration4mA[i] = MaximumCounts * 4 / 20;
                _calibration20mA[i] = MaximumCounts;
            }
        }

        public void Copy(Indy* source) { this = *source; }

        static int Slot(int module, int channel, int perModule)
        {
            return module >= 0 && module < Modules && channel >= 0 && channel < perModule ? module * perModule + channel : -1;
        }

        static int ClampCounts(double counts)
        {
            return counts < 0 ? 0 : counts > MaximumCounts ? MaximumCounts : (int)System.Math.Round(counts);
        }

        /// <summary>
        /// This stub always reports two modules with fixed channel counts, whatever is attached,
        /// unlike the driver, which reports the modules fitted to the spectrometer.
        /// </summary>
        public int getNumberOfIndyModules() { return Modules; }
        public int getNumberOfVoltageOutputs(int module) { return Slot(module, 0, 1) >= 0 ? VoltageOutputs : 0; }
        public int getNumberOfVoltageInputs(int module) { return Slot(module, 0, 1) >= 0 ? VoltageInputs : 0; }
        public int getNumberOfCurrentOutputs(int module) { return Slot(module, 0, 1) >= 0 ? CurrentOutputs : 0; }
        public int getNumberOfCurrentInputs(int module) { return Slot(module, 0, 1) >= 0 ? CurrentInputs : 0; }
        public int getNumberOfIndyGPIO(int module) { return Slot(module, 0, 1) >= 0 ? GPIOLines : 0; }

        public int getVoltageOutputMaximumCounts(int module, int channel)
        {
            return Slot(module, channel, VoltageOutputs) >= 0 ? MaximumCounts : 0;
        }

        public int getCurrentOutputMaximumCounts(int module, int channel)
        {
            return Slot(module, channel, CurrentOutputs) >= 0 ? MaximumCounts : 0;
        }

        public void setVoltageOutputCounts(int module, int channel, int counts)
        {
            int i = Slot(module, channel, VoltageOutputs);
            if (i >= 0) _voltageOut[i] = ClampCounts(counts);
        }

        public void setVoltageOutputVolts(int module, int channel, float volts)
        {
            setVoltageOutputCounts(module, channel, ClampCounts(volts / VoltageOutputFullScale * MaximumCounts));
        }

        public void setCurrentOutputCounts(int module, int channel, int counts)
        {
            int i = Slot(module, channel, CurrentOutputs);
            if (i >= 0) _currentOut[i] = ClampCounts(counts);
        }

        public void setCurrentOutputMilliamps(int module, int channel, float milliamps)
        {
            int i = Slot(module, channel, CurrentOutputs);
            if (i < 0) return;
            double countsPerMilliamp = (_calibration20mA[i] - _calibration4mA[i]) / 16.0;
            _currentOut[i] = ClampCounts(_calibration4mA[i] + (milliamps - 4.0) * countsPerMilliamp);
        }

        public void setCurrentOutputEnable(int module, int channel, short enable)
        {
            int i = Slot(module, channel, CurrentOutputs);
            if (i >= 0) _currentEnable[i] = (short)(enable != 0 ? 1 : 0);
        }

        public int getCurrentOutputCalibration4mA(int module, int channel)
        {
            int i = Slot(module, channel, CurrentOutputs);
            return i >= 0 ? _calibration4mA[i] : 0;
        }

        public void setCurrentOutputCalibration4mA(int module, int channel, int counts)
        {
            int i = Slot(module, channel, CurrentOutputs);
            if (i >= 0) _calibration4mA[i] = ClampCounts(counts);
        }

        public int getCurrentOutputCalibration20mA(int module, int channel)
        {
            int i = Slot(module, channel, CurrentOutputs);
            return i >= 0 ? _calibration20mA[i] : 0;
        }

        public void setCurrentOutputCalibration20mA(int module, int channel, int counts)
        {
            int i = Slot(module, channel, CurrentOutputs);
            if (i >= 0) _calibration20mA[i] = ClampCounts(counts);
        }

        public short getExcitationEnable(int module, int channel)
        {
            int i = Slot(module, channel, Excitations);
            return i >= 0 ? _excitationEnable[i] : (short)0;
        }

        public void setExcitationEnable(int module, int channel, short enable)
        {
            int i = Slot(module, channel, Excitations);
            if (i >= 0) _excitationEnable[i] = (short)(enable != 0 ? 1 : 0);
        }

        public float getExcitationVoltage(int module, int channel)
        {
            int i = Slot(module, channel, Excitations);
            return i >= 0 ? _excitationVolts[i] : 0f;
        }

        public void setExcitationVoltage(int module, int channel, float volts)
        {
            int i = Slot(module, channel, Excitations);
            if (i >= 0) _excitationVolts[i] = volts;
        }

        /// <summary>Lines in mask take their output enable and output value from the two words.</summary>
        public void setIndyGPIOConfiguration(int module, int mask, int outputEnables, int outputValues)
        {
            if (Slot(module, 0, 1) < 0) return;
            mask &= GPIOMask;
            _gpioEnables[module] = (_gpioEnables[module] & ~mask) | (outputEnables & mask);
            _gpioValues[module] = (_gpioValues[module] & ~mask) | (outputValues & mask);
        }

        /// <summary>Lines in mask take their output value from values.</summary>
        public void setIndyGPIOOutputValues(int module, int mask, int values)
        {
            if (Slot(module, 0, 1) < 0) return;
            mask &= GPIOMask;
            _gpioValues[module] = (_gpioValues[module] & ~mask) | (values & mask);
        }

        public int getIndyGPIOOutputValues(int module) { return Slot(module, 0, 1) >= 0 ? _gpioValues[module] : 0; }
        public int getIndyGPIOOutputEnables(int module) { return Slot(module, 0, 1) >= 0 ? _gpioEnables[module] : 0; }

        /// <summary>Output lines read what they drive; the others read high from their pull-ups.</summary>
        public int getIndyGPIOInputValues(int module)
        {
            if (Slot(module, 0, 1) < 0) return 0;
            int enables = _gpioEnables[module];
            return (_gpioValues[module] & enables) | (~enables & GPIOMask);
        }
    }

    /// <summary>A 12-bit DAC spanning 0 to 20 mA.</summary>
    public unsafe struct CurrentOut
    {
        public const int DACMinimum = 0, DACMaximum = 4095, DACIncrement = 1;
        public const double FullScaleMilliamps = 20.0;

        int _dacCounts;

        public void Copy(CurrentOut* source) { this = *source; }

        public void setDACCounts(int counts)
        {
            _dacCounts = counts < DACMinimum ? DACMinimum : counts > DACMaximum ? DACMaximum : counts;
        }

        public int getDACMinimum() { return DACMinimum; }
        public int getDACMaximum() { return DACMaximum; }
        public int getDACIncrement() { return DACIncrement; }

        public double analogOutCountsToMilliamps(int counts)
        {
            return FullScaleMilliamps * (counts - DACMinimum) / (DACMaximum - DACMinimum);
        }
    }

    /// <summary>
    /// In this stub the bus holds no state and offers nothing but Copy, unlike the driver's I2C bus
    /// object, which carries transfers to devices on the bus.
    /// </summary>
    public unsafe struct I2CBus
    {
        public void Copy(I2CBus* source) { this = *source; }
    }

    /// <summary>
    /// Like I2CBus here, this stub offers no SPI transfers; only construction and copying work.
    /// </summary>
    public unsafe struct SPIBus
    {
        public SPIBus* Construct()
        {
            this = new SPIBus();
            fixed (SPIBus* self = &this) return self;
        }

        public void copy(SPIBus* source) { this = *source; }
    }
}
