/*
 * Wraps a native DataBuffer value so managed code can size it, read its element count, clear it,
 * and start or abort acquisition. Each instance owns one unmanaged block from AllocHGlobal. The
 * block holds either a fresh value or, through Copy, one filled from a caller-supplied pointer
 * that is not retained. Every method dereferences that block, so none may be called after Dispose,
 * which frees it and sets the pointer to null.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETDataBuffer : IDisposable
    {
        /// <summary>
        /// Owned by this instance; code that receives it from getPointerToUnmanagedObject must not
        /// use it after Dispose.
        /// </summary>
        unsafe OmniDriver.DataBuffer* _pDataBuffer;


        public unsafe NETDataBuffer(OmniDriver.DataBuffer* pUnmanagedDataBuffer)
        {
            _pDataBuffer = (OmniDriver.DataBuffer*)Marshal.AllocHGlobal(sizeof(OmniDriver.DataBuffer)).ToPointer();
            *_pDataBuffer = new OmniDriver.DataBuffer();
            _pDataBuffer->Copy(pUnmanagedDataBuffer);
        }

        public unsafe NETDataBuffer()
        {
            _pDataBuffer = (OmniDriver.DataBuffer*)Marshal.AllocHGlobal(sizeof(OmniDriver.DataBuffer)).ToPointer();
            *_pDataBuffer = new OmniDriver.DataBuffer();

        }

        public unsafe OmniDriver.DataBuffer* getPointerToUnmanagedObject() { return _pDataBuffer; }

        public unsafe void clearBuffer()
        {
            _pDataBuffer->clearBuffer();
        }

        public unsafe int getBufferCapacity()
        {
            return _pDataBuffer->getBufferCapacity();
        }

        public unsafe int getBufferCapacityMaximum()
        {
            return _pDataBuffer->getBufferCapacityMaximum();
        }

        public unsafe int getBufferCapacityMinimum()
        {
            return _pDataBuffer->getBufferCapacityMinimum();
        }

        public unsafe int getNumberOfElements()
        {
            return _pDataBuffer->getNumberOfElements();
        }

        public unsafe void setBufferCapacity(int param0)
        {
            _pDataBuffer->setBufferCapacity(param0);
        }

        public unsafe void abortAcquisition()
        {
            _pDataBuffer->abortAcquisition();
        }

        public unsafe void startAcquisition()
        {
            _pDataBuffer->startAcquisition();
        }


        /// <summary>
        /// The block is freed only when disposing is true; on the false path it stays allocated.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pDataBuffer));
                _pDataBuffer = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
