/*
 * Holds a native I2C bus object in unmanaged memory that this wrapper owns, and offers no bus
 * operations of its own. Other code reaches the object through getPointerToUnmanagedObject, which
 * stays valid only until Dispose frees the block.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETI2CBus : IDisposable
    {
        unsafe OmniDriver.I2CBus* _pI2CBus;


        /// <summary>
        /// Copies the caller's bus object into a fresh block, so the caller's pointer can be
        /// released separately from this wrapper.
        /// </summary>
        public unsafe NETI2CBus(OmniDriver.I2CBus* pUnmanagedI2CBus)
        {
            _pI2CBus = (OmniDriver.I2CBus*)Marshal.AllocHGlobal(sizeof(OmniDriver.I2CBus)).ToPointer();
            *_pI2CBus = new OmniDriver.I2CBus();
            _pI2CBus->Copy(pUnmanagedI2CBus);
        }

        public unsafe NETI2CBus()
        {
            _pI2CBus = (OmniDriver.I2CBus*)Marshal.AllocHGlobal(sizeof(OmniDriver.I2CBus)).ToPointer();
            *_pI2CBus = new OmniDriver.I2CBus();

        }

        public unsafe OmniDriver.I2CBus* getPointerToUnmanagedObject() { return _pI2CBus; }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pI2CBus));
                _pI2CBus = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
