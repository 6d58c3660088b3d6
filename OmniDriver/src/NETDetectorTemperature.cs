/*
 * Holds a private unmanaged copy of a native DetectorTemperature and exposes its Celsius reading
 * as a double. Either constructor takes the block from AllocHGlobal, and Dispose releases it.
 * After Dispose the pointer is null and the reading method must not be called.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETDetectorTemperature : IDisposable
    {
        unsafe OmniDriver.DetectorTemperature* _pDetectorTemperature;


        public unsafe NETDetectorTemperature(OmniDriver.DetectorTemperature* pUnmanagedDetectorTemperature)
        {
            // A constructed value is written into the raw block first because AllocHGlobal does
            // not initialize memory; Copy then fills it from the given pointer.
            _pDetectorTemperature = (OmniDriver.DetectorTemperature*)Marshal.AllocHGlobal(sizeof(OmniDriver.DetectorTemperature)).ToPointer();
            *_pDetectorTemperature = new OmniDriver.DetectorTemperature();
            _pDetectorTemperature->Copy(pUnmanagedDetectorTemperature);
        }

        public unsafe NETDetectorTemperature()
        {
            _pDetectorTemperature = (OmniDriver.DetectorTemperature*)Marshal.AllocHGlobal(sizeof(OmniDriver.DetectorTemperature)).ToPointer();
            *_pDetectorTemperature = new OmniDriver.DetectorTemperature();

        }

        public unsafe OmniDriver.DetectorTemperature* getPointerToUnmanagedObject() { return _pDetectorTemperature; }

        public unsafe double getDetectorTemperatureCelsius()
        {
            return _pDetectorTemperature->getDetectorTemperatureCelsius();
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pDetectorTemperature));
                _pDetectorTemperature = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
