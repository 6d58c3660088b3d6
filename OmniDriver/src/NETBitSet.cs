/*
 * Keeps a native BitSet in unmanaged memory for the object's lifetime: the constructor allocates
 * and fills it, getPointerToUnmanagedObject returns the raw pointer, and Dispose frees it, after
 * which that pointer must not be used.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETBitSet : IDisposable
    {
        unsafe OmniDriver.BitSet* _pBitSet;


        public unsafe NETBitSet()
        {
            // AllocHGlobal returns uninitialized memory, so a default BitSet is written into it
            // before any use.
            _pBitSet = (OmniDriver.BitSet*)Marshal.AllocHGlobal(sizeof(OmniDriver.BitSet)).ToPointer();
            *_pBitSet = new OmniDriver.BitSet();

        }

        /// <summary>
        /// The bits are set through the native object; NETGPIO takes it by value.
        /// </summary>
        public unsafe OmniDriver.BitSet* getPointerToUnmanagedObject() { return _pBitSet; }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pBitSet));
                // Clearing the field makes a second Dispose pass a null pointer to FreeHGlobal,
                // which does nothing, instead of freeing the block twice.
                _pBitSet = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
