// Stands in for the C++ runtime of the spectrometer driver's native library: its global
// operator new and operator delete, which the CCo* wrappers call to place native objects.
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public static unsafe class NativeMethods
    {
        /// <summary>Raw, uninitialised block of the given size; the object's Construct initialises it.</summary>
        public static void* OperatorNew(ulong size)
        {
            return Marshal.AllocHGlobal(new IntPtr((long)size)).ToPointer();
        }

        /// <summary>Frees a block from OperatorNew; null is ignored, as delete of null is.</summary>
        public static void OperatorDelete(void* block)
        {
            if (block != null)
                Marshal.FreeHGlobal(new IntPtr(block));
        }
    }
}
