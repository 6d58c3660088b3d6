/*
 * Wraps a native irradiance calibration factor object in unmanaged memory and exposes its
 * collection area. The area is a double that is read and written through the native object, and a
 * flag reports whether one is held. The block is allocated in the constructor and freed in
 * Dispose, after which no method may be called.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETIrradianceCalibrationFactor : IDisposable
    {
        unsafe OmniDriver.IrradianceCalibrationFactor* _pIrradianceCalibrationFactor;


        public unsafe NETIrradianceCalibrationFactor(OmniDriver.IrradianceCalibrationFactor* pUnmanagedIrradianceCalibrationFactor)
        {
            // The calibration object is copied into memory this wrapper owns and releases.
            _pIrradianceCalibrationFactor = (OmniDriver.IrradianceCalibrationFactor*)Marshal.AllocHGlobal(sizeof(OmniDriver.IrradianceCalibrationFactor)).ToPointer();
            *_pIrradianceCalibrationFactor = new OmniDriver.IrradianceCalibrationFactor();
            _pIrradianceCalibrationFactor->Copy(pUnmanagedIrradianceCalibrationFactor);
        }

        /// <summary>
        /// Leaves the native object default-constructed, so whether an area is present depends on
        /// its default state.
        /// </summary>
        public unsafe NETIrradianceCalibrationFactor()
        {
            _pIrradianceCalibrationFactor = (OmniDriver.IrradianceCalibrationFactor*)Marshal.AllocHGlobal(sizeof(OmniDriver.IrradianceCalibrationFactor)).ToPointer();
            *_pIrradianceCalibrationFactor = new OmniDriver.IrradianceCalibrationFactor();

        }

        public unsafe OmniDriver.IrradianceCalibrationFactor* getPointerToUnmanagedObject() { return _pIrradianceCalibrationFactor; }

        public unsafe double getCollectionArea()
        {
            return _pIrradianceCalibrationFactor->getCollectionArea();
        }

        /// <summary>
        /// The double is passed through with no check for zero or negative values in managed code.
        /// </summary>
        public unsafe void setCollectionArea(double param0)
        {
            _pIrradianceCalibrationFactor->setCollectionArea(param0);
        }

        /// <summary>
        /// Check this Int16 flag before trusting getCollectionArea, since the area may be unset.
        /// </summary>
        public unsafe System.Int16 hasCollectionArea()
        {
            return _pIrradianceCalibrationFactor->hasCollectionArea();
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Only the wrapper's block is released, and the source object given to the copying
                // constructor is left alone.
                Marshal.FreeHGlobal(new IntPtr(_pIrradianceCalibrationFactor));
                _pIrradianceCalibrationFactor = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
