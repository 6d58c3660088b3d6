/*
 * Wraps a native external trigger delay object in unmanaged memory and passes each call straight
 * to it. A caller reads the minimum, maximum and increment, picks a count within them, sets it,
 * and can convert counts to microseconds. The wrapper holds one pointer from construction until
 * Dispose, and every method needs that pointer to be non-null.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETExternalTriggerDelay : IDisposable
    {
        unsafe OmniDriver.ExternalTriggerDelay* _pExternalTriggerDelay;


        public unsafe NETExternalTriggerDelay(OmniDriver.ExternalTriggerDelay* pUnmanagedExternalTriggerDelay)
        {
            // Allocating and copying here gives the wrapper sole ownership of its native
            // trigger-delay object.
            _pExternalTriggerDelay = (OmniDriver.ExternalTriggerDelay*)Marshal.AllocHGlobal(sizeof(OmniDriver.ExternalTriggerDelay)).ToPointer();
            *_pExternalTriggerDelay = new OmniDriver.ExternalTriggerDelay();
            _pExternalTriggerDelay->Copy(pUnmanagedExternalTriggerDelay);
        }

        /// <summary>
        /// Default construction gives a native delay object with no values copied from another
        /// object.
        /// </summary>
        public unsafe NETExternalTriggerDelay()
        {
            _pExternalTriggerDelay = (OmniDriver.ExternalTriggerDelay*)Marshal.AllocHGlobal(sizeof(OmniDriver.ExternalTriggerDelay)).ToPointer();
            *_pExternalTriggerDelay = new OmniDriver.ExternalTriggerDelay();

        }

        public unsafe OmniDriver.ExternalTriggerDelay* getPointerToUnmanagedObject() { return _pExternalTriggerDelay; }

        /// <summary>
        /// The delay is given in counts; triggerDelayCountsToMicroseconds converts them, and the
        /// limits and step come from the minimum, maximum and increment getters.
        /// </summary>
        public unsafe void setExternalTriggerDelay(int param0)
        {
            _pExternalTriggerDelay->setExternalTriggerDelay(param0);
        }

        /// <summary>
        /// Converts whatever count is passed in; on the managed side it does not read back a value
        /// from an earlier setExternalTriggerDelay call.
        /// </summary>
        public unsafe double triggerDelayCountsToMicroseconds(int param0)
        {
            return _pExternalTriggerDelay->triggerDelayCountsToMicroseconds(param0);
        }

        public unsafe int getExternalTriggerDelayMinimum()
        {
            return _pExternalTriggerDelay->getExternalTriggerDelayMinimum();
        }

        public unsafe int getExternalTriggerDelayMaximum()
        {
            return _pExternalTriggerDelay->getExternalTriggerDelayMaximum();
        }

        /// <summary>
        /// Read this together with the minimum and maximum, because this wrapper does not round
        /// counts to this step.
        /// </summary>
        public unsafe int getExternalTriggerDelayIncrement()
        {
            return _pExternalTriggerDelay->getExternalTriggerDelayIncrement();
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Setting the field to null after freeing means a later method call hits a null
                // pointer instead of released memory.
                Marshal.FreeHGlobal(new IntPtr(_pExternalTriggerDelay));
                _pExternalTriggerDelay = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
