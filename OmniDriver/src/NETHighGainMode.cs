/*
 * Wraps a native high-gain mode object in unmanaged memory and forwards gain settings and default
 * queries to it. Flags pass as Int16 in both directions. Either constructor allocates the pointer
 * and Dispose releases it, and every forwarding call depends on the pointer still being set.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETHighGainMode : IDisposable
    {
        unsafe OmniDriver.HighGainMode* _pHighGainMode;


        public unsafe NETHighGainMode(OmniDriver.HighGainMode* pUnmanagedHighGainMode)
        {
            // Same ownership pattern: the high-gain object is copied into a privately allocated
            // block.
            _pHighGainMode = (OmniDriver.HighGainMode*)Marshal.AllocHGlobal(sizeof(OmniDriver.HighGainMode)).ToPointer();
            *_pHighGainMode = new OmniDriver.HighGainMode();
            _pHighGainMode->Copy(pUnmanagedHighGainMode);
        }

        /// <summary>
        /// No copy is made, so any stored default is whatever native default construction leaves in
        /// place.
        /// </summary>
        public unsafe NETHighGainMode()
        {
            _pHighGainMode = (OmniDriver.HighGainMode*)Marshal.AllocHGlobal(sizeof(OmniDriver.HighGainMode)).ToPointer();
            *_pHighGainMode = new OmniDriver.HighGainMode();

        }

        public unsafe OmniDriver.HighGainMode* getPointerToUnmanagedObject() { return _pHighGainMode; }

        /// <summary>
        /// The Int16 is forwarded unchanged, so any nonzero value reaches native code exactly as
        /// given.
        /// </summary>
        public unsafe void setHighGain(System.Int16 param0)
        {
            _pHighGainMode->setHighGain(param0);
        }

        /// <summary>
        /// Changes the stored default rather than only the current gain; check hasHighGainDefault
        /// before relying on getHighGainDefault.
        /// </summary>
        public unsafe void setHighGainDefault(System.Int16 param0)
        {
            _pHighGainMode->setHighGainDefault(param0);
        }

        /// <summary>
        /// Reads from this wrapper's own copy, so a default set on the source object after
        /// construction is not seen here.
        /// </summary>
        public unsafe System.Int16 getHighGainDefault()
        {
            return _pHighGainMode->getHighGainDefault();
        }

        public unsafe System.Int16 hasHighGainDefault()
        {
            return _pHighGainMode->hasHighGainDefault();
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Freeing happens only on the disposing path, and Dispose() always takes that
                // path.
                Marshal.FreeHGlobal(new IntPtr(_pHighGainMode));
                _pHighGainMode = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
