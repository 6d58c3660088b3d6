/*
 * Wraps a native detector object held in unmanaged memory and forwards the lens and definition
 * queries to it. Either constructor allocates the block, and the copying one then fills it from
 * the caller's detector. Every method dereferences _pDetector, so none may be called after Dispose
 * sets it to null.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETDetector : IDisposable
    {
        unsafe OmniDriver.Detector* _pDetector;


        public unsafe NETDetector(OmniDriver.Detector* pUnmanagedDetector)
        {
            // Same pattern as the other wrappers: allocate, default-construct, then copy from the
            // caller's detector.
            _pDetector = (OmniDriver.Detector*)Marshal.AllocHGlobal(sizeof(OmniDriver.Detector)).ToPointer();
            *_pDetector = new OmniDriver.Detector();
            _pDetector->Copy(pUnmanagedDetector);
        }

        /// <summary>
        /// No copy step runs here, so the native detector keeps whatever state its default
        /// construction gives.
        /// </summary>
        public unsafe NETDetector()
        {
            _pDetector = (OmniDriver.Detector*)Marshal.AllocHGlobal(sizeof(OmniDriver.Detector)).ToPointer();
            *_pDetector = new OmniDriver.Detector();

        }

        public unsafe OmniDriver.Detector* getPointerToUnmanagedObject() { return _pDetector; }

        /// <summary>
        /// Native flags come back as Int16 rather than bool, so callers must test against zero
        /// themselves.
        /// </summary>
        public unsafe System.Int16 isDefined()
        {
            return _pDetector->isDefined();
        }

        public unsafe System.Int16 isLensInstalled()
        {
            return _pDetector->isLensInstalled();
        }

        /// <summary>
        /// The Int16 is forwarded unchanged and is not narrowed to 0 or 1 before it reaches native
        /// code.
        /// </summary>
        public unsafe void setLensInstalled(System.Int16 value)
        {
            _pDetector->setLensInstalled(value);
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The block is freed only on the disposing path, so it is released through
                // Dispose() alone.
                Marshal.FreeHGlobal(new IntPtr(_pDetector));
                _pDetector = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
