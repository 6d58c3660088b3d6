// Stands in for the spectrometer driver's native acquisition objects: DataBuffer (the
// spectrometer's on-board spectrum buffer), ExternalTriggerDelay, SingleStrobe (the strobe
// output's timing), HighGainMode and HighResTimeStamp (a reading of the host's high-resolution
// clock).
using System.Diagnostics;

namespace OmniDriver
{
    /// <summary>
    /// While acquiring, the buffer takes one spectrum every ScanMilliseconds, by the host clock,
    /// until it holds its capacity.
    /// </summary>
    public unsafe struct DataBuffer
    {
        public const int CapacityMinimum = 1, CapacityMaximum = 5000, DefaultCapacity = 100;
        public const double ScanMilliseconds = 10.0;

        int _capacity;
        int _stored;
        long _startTicks;
        short _acquiring;

        public DataBuffer() { _capacity = DefaultCapacity; }

        public void Copy(DataBuffer* source) { this = *source; }

        public int getBufferCapacity() { return _capacity; }
        public int getBufferCapacityMinimum() { return CapacityMinimum; }
        public int getBufferCapacityMaximum() { return CapacityMaximum; }

        public void setBufferCapacity(int capacity)
        {
            _capacity = capacity < CapacityMinimum ? CapacityMinimum : capacity > CapacityMaximum ? CapacityMaximum : capacity;
        }

        /// <summary>
        /// Unlike the driver's buffer, which counts spectra actually read from a spectrometer, this
        /// stub holds no spectrum data and works the count out from the host clock. It takes the
        /// spectra kept so far and adds one for every 10 ms since acquisition started or the buffer
        /// was last cleared, then caps the total at the capacity. For example, an empty buffer of
        /// capacity 100 that has been acquiring for 250 ms reports 25.
        /// </summary>
        public int getNumberOfElements()
        {
            long count = _stored;
            if (_acquiring != 0)
                count += (long)((Stopwatch.GetTimestamp() - _startTicks) * 1000.0 / Stopwatch.Frequency / ScanMilliseconds);
            return (int)(count < _capacity ? count : _capacity);
        }

        public void startAcquisition()
        {
            if (_acquiring != 0) return;
            _startTicks = Stopwatch.GetTimestamp();
            _acquiring = 1;
        }

        public void abortAcquisition()
        {
            if (_acquiring == 0) return;
            _stored = getNumberOfElements();
            _acquiring = 0;
        }

        public void clearBuffer()
        {
            _stored = 0;
            _startTicks = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>The delay counts a 2 MHz clock.</summary>
    public unsafe struct ExternalTriggerDelay
    {
        public const int DelayMinimum = 0, DelayMaximum = 32767, DelayIncrement = 1;
        public const double ClockMegahertz = 2.0;

        int _delay;

        public void Copy(ExternalTriggerDelay* source) { this = *source; }

        public void setExternalTriggerDelay(int counts)
        {
            _delay = counts < DelayMinimum ? DelayMinimum : counts > DelayMaximum ? DelayMaximum : counts;
        }

        public double triggerDelayCountsToMicroseconds(int counts) { return counts / ClockMegahertz; }
        public int getExternalTriggerDelayMinimum() { return DelayMinimum; }
        public int getExternalTriggerDelayMaximum() { return DelayMaximum; }
        public int getExternalTriggerDelayIncrement() { return DelayIncrement; }
    }

    /// <summary>High and low times of the strobe pulse in counts of a 48 MHz clock divided by 12.</summary>
    public unsafe struct SingleStrobe
    {
        public const int StrobeMinimum = 0, StrobeMaximum = 65535, StrobeIncrement = 1;
        public const double ClockMegahertz = 48.0, ClockDivider = 12.0;

        int _high, _low;

        public SingleStrobe* Construct()
        {
            this = new SingleStrobe();
            fixed (SingleStrobe* self = &this) return self;
        }

        public void copy(SingleStrobe* source) { this = *source; }

        static int Clamp(int counts)
        {
            return counts < StrobeMinimum ? StrobeMinimum : counts > StrobeMaximum ? StrobeMaximum : counts;
        }

        public int getSingleStrobeHigh() { return _high; }
        public void setSingleStrobeHigh(int counts) { _high = Clamp(counts); }
        public int getSingleStrobeLow() { return _low; }
        public void setSingleStrobeLow(int counts) { _low = Clamp(counts); }
        public int getSingleStrobeMinimum() { return StrobeMinimum; }
        public int getSingleStrobeMaximum() { return StrobeMaximum; }
        public int getSingleStrobeIncrement() { return StrobeIncrement; }
        public double getSingleStrobeCountsToMicros(int counts) { return counts * ClockDivider / ClockMegahertz; }
    }

    public unsafe struct HighGainMode
    {
        short _highGain, _default, _hasDefault;

        public void Copy(HighGainMode* source) { this = *source; }

        public void setHighGain(short on) { _highGain = (short)(on != 0 ? 1 : 0); }

        public void setHighGainDefault(short on)
        {
            _default = (short)(on != 0 ? 1 : 0);
            _hasDefault = 1;
        }

        public short getHighGainDefault() { return _default; }
        public short hasHighGainDefault() { return _hasDefault; }
    }

    /// <summary>A reading of the host's monotonic clock, taken when the object is made.</summary>
    public unsafe struct HighResTimeStamp
    {
        long _ticks;

        public HighResTimeStamp() { _ticks = Stopwatch.GetTimestamp(); }

        public void Copy(HighResTimeStamp* source) { this = *source; }

        public long getTimeMillis() { return (long)(_ticks * 1000.0 / Stopwatch.Frequency); }

        static double Seconds(long from, long to) { return (to - from) / (double)Stopwatch.Frequency; }

        public double getNanoTimeDeltaSince(HighResTimeStamp then) { return Seconds(then._ticks, _ticks) * 1e9; }
        public double getMicroTimeDeltaSince(HighResTimeStamp then) { return Seconds(then._ticks, _ticks) * 1e6; }
        public double getMilliTimeDeltaSince(HighResTimeStamp then) { return Seconds(then._ticks, _ticks) * 1e3; }
        public double getSecondsTimeDeltaSince(HighResTimeStamp then) { return Seconds(then._ticks, _ticks); }

        public double getNanoTimeDelta(HighResTimeStamp before, HighResTimeStamp after) { return Seconds(before._ticks, after._ticks) * 1e9; }
        public double getMicroTimeDelta(HighResTimeStamp before, HighResTimeStamp after) { return Seconds(before._ticks, after._ticks) * 1e6; }
        public double getMilliTimeDelta(HighResTimeStamp before, HighResTimeStamp after) { return Seconds(before._ticks, after._ticks) * 1e3; }
        public double getSecondsTimeDelta(HighResTimeStamp before, HighResTimeStamp after) { return Seconds(before._ticks, after._ticks); }
    }
}
