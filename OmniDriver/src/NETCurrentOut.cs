/*
 * Wraps a native CurrentOut value for managed callers: each instance allocates its own unmanaged
 * block, forwards each DAC call to it, and frees it in Dispose. Either constructor must run before
 * any forwarding call, and Dispose must come last, since it nulls the pointer that the forwarders
 * dereference.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETCurrentOut : IDisposable
    {
        /// <summary>
        /// Points into the HGlobal block owned by this instance, and is null after Dispose.
        /// </summary>
        unsafe OmniDriver.CurrentOut* _pCurrentOut;


        public unsafe NETCurrentOut(OmniDriver.CurrentOut* pUnmanagedCurrentOut)
        {
            // AllocHGlobal memory is uninitialized, so a constructed value is written in before
            // Copy works on it; the caller's pointer is not kept.
            _pCurrentOut = (OmniDriver.CurrentOut*)Marshal.AllocHGlobal(sizeof(OmniDriver.CurrentOut)).ToPointer();
            *_pCurrentOut = new OmniDriver.CurrentOut();
            _pCurrentOut->Copy(pUnmanagedCurrentOut);
        }

        public unsafe NETCurrentOut()
        {
            _pCurrentOut = (OmniDriver.CurrentOut*)Marshal.AllocHGlobal(sizeof(OmniDriver.CurrentOut)).ToPointer();
            *_pCurrentOut = new OmniDriver.CurrentOut();

        }

        public unsafe OmniDriver.CurrentOut* getPointerToUnmanagedObject() { return _pCurrentOut; }

        public unsafe void setDACCounts(int param0)
        {
            _pCurrentOut->setDACCounts(param0);
        }

        public unsafe int getDACMinimum()
        {
            return _pCurrentOut->getDACMinimum();
        }

        public unsafe int getDACMaximum()
        {
            return _pCurrentOut->getDACMaximum();
        }

        public unsafe int getDACIncrement()
        {
            return _pCurrentOut->getDACIncrement();
        }

        public unsafe double analogOutCountsToMilliamps(int param0)
        {
            return _pCurrentOut->analogOutCountsToMilliamps(param0);
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pCurrentOut));
                _pCurrentOut = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
