/*
 * Wraps a native object for Indy modules in unmanaged memory and forwards every query and setting
 * to it. Each call is addressed by a module index, and most also take a channel index within that
 * module. The count getters report how many modules and channels exist, and the value getters and
 * setters then read or write one channel. Calibration, excitation and GPIO settings use the same
 * index scheme. No index or value is checked in managed code, and every call needs the pointer
 * that Dispose clears.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETIndy : IDisposable
    {
        unsafe OmniDriver.Indy* _pIndy;


        public unsafe NETIndy(OmniDriver.Indy* pUnmanagedIndy)
        {
            // The module object is copied into a privately allocated block owned by this wrapper.
            _pIndy = (OmniDriver.Indy*)Marshal.AllocHGlobal(sizeof(OmniDriver.Indy)).ToPointer();
            *_pIndy = new OmniDriver.Indy();
            _pIndy->Copy(pUnmanagedIndy);
        }

        /// <summary>
        /// Gives a default-constructed native object without copying any module state into it.
        /// </summary>
        public unsafe NETIndy()
        {
            _pIndy = (OmniDriver.Indy*)Marshal.AllocHGlobal(sizeof(OmniDriver.Indy)).ToPointer();
            *_pIndy = new OmniDriver.Indy();

        }

        public unsafe OmniDriver.Indy* getPointerToUnmanagedObject() { return _pIndy; }

        /// <summary>
        /// This count bounds the module index passed to every other method.
        /// </summary>
        public unsafe int getNumberOfIndyModules()
        {
            return _pIndy->getNumberOfIndyModules();
        }

        /// <summary>
        /// The int argument is passed straight through as the native module index with no range
        /// check; valid indexes come from getNumberOfIndyModules.
        /// </summary>
        public unsafe int getNumberOfVoltageOutputs(int param0)
        {
            return _pIndy->getNumberOfVoltageOutputs(param0);
        }

        /// <summary>
        /// Each per-module count getter takes only the module index, and its result bounds the
        /// channel index for the matching value calls.
        /// </summary>
        public unsafe int getNumberOfVoltageInputs(int param0)
        {
            return _pIndy->getNumberOfVoltageInputs(param0);
        }

        public unsafe int getNumberOfCurrentOutputs(int param0)
        {
            return _pIndy->getNumberOfCurrentOutputs(param0);
        }

        public unsafe int getNumberOfCurrentInputs(int param0)
        {
            return _pIndy->getNumberOfCurrentInputs(param0);
        }

        public unsafe int getNumberOfIndyGPIO(int param0)
        {
            return _pIndy->getNumberOfIndyGPIO(param0);
        }

        /// <summary>
        /// Two-index calls pass a module index and a channel index unchanged to native code; bounds
        /// come from the per-module count getters.
        /// </summary>
        public unsafe int getVoltageOutputMaximumCounts(int param0, int param1)
        {
            return _pIndy->getVoltageOutputMaximumCounts(param0, param1);
        }

        /// <summary>
        /// Bounds setCurrentOutputCounts for the same module and channel, just as
        /// getVoltageOutputMaximumCounts bounds the voltage counts setter.
        /// </summary>
        public unsafe int getCurrentOutputMaximumCounts(int param0, int param1)
        {
            return _pIndy->getCurrentOutputMaximumCounts(param0, param1);
        }

        /// <summary>
        /// Returns one int per module; native code decides how the GPIO pins map to its bits.
        /// </summary>
        public unsafe int getIndyGPIOInputValues(int param0)
        {
            return _pIndy->getIndyGPIOInputValues(param0);
        }

        public unsafe int getIndyGPIOOutputValues(int param0)
        {
            return _pIndy->getIndyGPIOOutputValues(param0);
        }

        public unsafe int getIndyGPIOOutputEnables(int param0)
        {
            return _pIndy->getIndyGPIOOutputEnables(param0);
        }

        /// <summary>
        /// The enable flag comes back as Int16, so compare it against zero rather than treat it as
        /// a bool.
        /// </summary>
        public unsafe System.Int16 getExcitationEnable(int param0, int param1)
        {
            return _pIndy->getExcitationEnable(param0, param1);
        }

        /// <summary>
        /// Reads the excitation voltage as a float for one module and channel, the same slot that
        /// setExcitationVoltage writes.
        /// </summary>
        public unsafe float getExcitationVoltage(int param0, int param1)
        {
            return _pIndy->getExcitationVoltage(param0, param1);
        }

        /// <summary>
        /// The 4 mA and 20 mA calibration points are stored in counts, and the matching setters
        /// write the same pair.
        /// </summary>
        public unsafe int getCurrentOutputCalibration4mA(int param0, int param1)
        {
            return _pIndy->getCurrentOutputCalibration4mA(param0, param1);
        }

        public unsafe int getCurrentOutputCalibration20mA(int param0, int param1)
        {
            return _pIndy->getCurrentOutputCalibration20mA(param0, param1);
        }

        /// <summary>
        /// Takes a float, so a caller holding a double must cast it explicitly and loses any
        /// precision beyond float.
        /// </summary>
        public unsafe void setVoltageOutputVolts(int param0, int param1, float param2)
        {
            _pIndy->setVoltageOutputVolts(param0, param1, param2);
        }

        /// <summary>
        /// Volts and counts setters both exist; the counts form should stay within
        /// getVoltageOutputMaximumCounts for that channel.
        /// </summary>
        public unsafe void setVoltageOutputCounts(int param0, int param1, int param2)
        {
            _pIndy->setVoltageOutputCounts(param0, param1, param2);
        }

        /// <summary>
        /// Milliamps are passed to native code as a float, while the counts setter below writes the
        /// raw value.
        /// </summary>
        public unsafe void setCurrentOutputMilliamps(int param0, int param1, float param2)
        {
            _pIndy->setCurrentOutputMilliamps(param0, param1, param2);
        }

        public unsafe void setCurrentOutputCounts(int param0, int param1, int param2)
        {
            _pIndy->setCurrentOutputCounts(param0, param1, param2);
        }

        /// <summary>
        /// All four integers are forwarded unchanged; their meaning is defined by the native
        /// setIndyGPIOConfiguration.
        /// </summary>
        public unsafe void setIndyGPIOConfiguration(int param0, int param1, int param2, int param3)
        {
            _pIndy->setIndyGPIOConfiguration(param0, param1, param2, param3);
        }

        /// <summary>
        /// Takes a module index plus two ints that pass through unchanged, in contrast to the
        /// one-argument getIndyGPIOOutputValues.
        /// </summary>
        public unsafe void setIndyGPIOOutputValues(int param0, int param1, int param2)
        {
            _pIndy->setIndyGPIOOutputValues(param0, param1, param2);
        }

        /// <summary>
        /// The third argument is an Int16 enable flag, and the output's value setters are separate
        /// calls.
        /// </summary>
        public unsafe void setCurrentOutputEnable(int param0, int param1, System.Int16 param2)
        {
            _pIndy->setCurrentOutputEnable(param0, param1, param2);
        }

        public unsafe void setExcitationVoltage(int param0, int param1, float param2)
        {
            _pIndy->setExcitationVoltage(param0, param1, param2);
        }

        public unsafe void setExcitationEnable(int param0, int param1, System.Int16 param2)
        {
            _pIndy->setExcitationEnable(param0, param1, param2);
        }

        /// <summary>
        /// Writes the stored calibration count for one channel, which
        /// getCurrentOutputCalibration4mA reads back.
        /// </summary>
        public unsafe void setCurrentOutputCalibration4mA(int param0, int param1, int param2)
        {
            _pIndy->setCurrentOutputCalibration4mA(param0, param1, param2);
        }

        public unsafe void setCurrentOutputCalibration20mA(int param0, int param1, int param2)
        {
            _pIndy->setCurrentOutputCalibration20mA(param0, param1, param2);
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Frees only the wrapper's copy and leaves the object passed to the copying
                // constructor untouched.
                Marshal.FreeHGlobal(new IntPtr(_pIndy));
                _pIndy = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
