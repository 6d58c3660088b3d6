/*
 * Wraps a native HighResTimeStamp in an unmanaged block owned by each instance and exposes
 * elapsed-time queries in nanoseconds, microseconds, milliseconds and seconds. The ...Since
 * methods take one other instance and call the native method on this one with it. The ...Delta
 * methods take a before and an after instance and are also called through this instance's native
 * value. Other instances' values are read directly through their private field, so each argument
 * must be non-null and not yet disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETHighResTimeStamp : IDisposable
    {
        /// <summary>
        /// Null after Dispose; the delta methods dereference this pointer and the same field of
        /// every argument.
        /// </summary>
        unsafe OmniDriver.HighResTimeStamp* _pHighResTimeStamp;


        /// <summary>
        /// The source pointer is read only through Copy; the new instance never holds it.
        /// </summary>
        public unsafe NETHighResTimeStamp(OmniDriver.HighResTimeStamp* pUnmanagedHighResTimeStamp)
        {
            _pHighResTimeStamp = (OmniDriver.HighResTimeStamp*)Marshal.AllocHGlobal(sizeof(OmniDriver.HighResTimeStamp)).ToPointer();
            *_pHighResTimeStamp = new OmniDriver.HighResTimeStamp();
            _pHighResTimeStamp->Copy(pUnmanagedHighResTimeStamp);
        }

        public unsafe NETHighResTimeStamp()
        {
            _pHighResTimeStamp = (OmniDriver.HighResTimeStamp*)Marshal.AllocHGlobal(sizeof(OmniDriver.HighResTimeStamp)).ToPointer();
            *_pHighResTimeStamp = new OmniDriver.HighResTimeStamp();

        }

        public unsafe OmniDriver.HighResTimeStamp* getPointerToUnmanagedObject() { return _pHighResTimeStamp; }

        public unsafe int getTimeMillis()
        {
            return (int)_pHighResTimeStamp->getTimeMillis();
        }

        public unsafe double getNanoTimeDeltaSince(NETHighResTimeStamp then)
        {
            // Reads then's private field directly, which C# permits within the same class, and
            // dereferences it for the native call.
            return _pHighResTimeStamp->getNanoTimeDeltaSince(*then._pHighResTimeStamp);
        }

        public unsafe double getMicroTimeDeltaSince(NETHighResTimeStamp then)
        {
            return _pHighResTimeStamp->getMicroTimeDeltaSince(*then._pHighResTimeStamp);
        }

        public unsafe double getMilliTimeDeltaSince(NETHighResTimeStamp then)
        {
            return _pHighResTimeStamp->getMilliTimeDeltaSince(*then._pHighResTimeStamp);
        }

        public unsafe double getSecondsTimeDeltaSince(NETHighResTimeStamp then)
        {
            return _pHighResTimeStamp->getSecondsTimeDeltaSince(*then._pHighResTimeStamp);
        }

        public unsafe double getNanoTimeDelta(NETHighResTimeStamp before, NETHighResTimeStamp after)
        {
            // Both before and after must be live instances, since each pointer is dereferenced
            // before the native call.
            return _pHighResTimeStamp->getNanoTimeDelta(*before._pHighResTimeStamp, *after._pHighResTimeStamp);
        }

        public unsafe double getMicroTimeDelta(NETHighResTimeStamp before, NETHighResTimeStamp after)
        {
            return _pHighResTimeStamp->getMicroTimeDelta(*before._pHighResTimeStamp, *after._pHighResTimeStamp);
        }

        public unsafe double getMilliTimeDelta(NETHighResTimeStamp before, NETHighResTimeStamp after)
        {
            return _pHighResTimeStamp->getMilliTimeDelta(*before._pHighResTimeStamp, *after._pHighResTimeStamp);
        }

        public unsafe double getSecondsTimeDelta(NETHighResTimeStamp before, NETHighResTimeStamp after)
        {
            return _pHighResTimeStamp->getSecondsTimeDelta(*before._pHighResTimeStamp, *after._pHighResTimeStamp);
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pHighResTimeStamp));
                _pHighResTimeStamp = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
