/*
 * Wraps a native SingleStrobe object and forwards strobe high and low settings, their limits and
 * increment, and a counts-to-microseconds conversion to it. The setters do no managed-side check
 * against getSingleStrobeMinimum, getSingleStrobeMaximum or getSingleStrobeIncrement, so keeping
 * values in range is up to the caller or native code. The object is allocated as 1104 bytes and
 * constructed in that block, with the block freed if Construct throws. Dispose frees the wrapper's
 * own allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoSingleStrobe : IDisposable{
        private unsafe SingleStrobe* _pSingleStrobe; 

        /// <summary>
        /// Builds a fresh native object and fills it through copy. The source pointer stays owned
        /// by the caller.
        /// </summary>
        public unsafe CCoSingleStrobe(SingleStrobe* pUnmanagedSingleStrobe) 
{
            SingleStrobe* memory = (SingleStrobe*)NativeMethods.OperatorNew(1104ul);
            bool constructed = false;
            try{
                _pSingleStrobe = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pSingleStrobe->copy(pUnmanagedSingleStrobe);
        }
    
        public unsafe CCoSingleStrobe() 
{
            SingleStrobe* memory = (SingleStrobe*)NativeMethods.OperatorNew(1104ul);
            bool constructed = false;
            try{
                _pSingleStrobe = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe SingleStrobe* getPointerToUnmanagedObject() 
{
        return _pSingleStrobe;
        }


        public unsafe int getSingleStrobeHigh() 
{
        return _pSingleStrobe->getSingleStrobeHigh();
        }

        /// <summary>
        /// param0 is forwarded as given, without being checked against the minimum, maximum or
        /// increment getters.
        /// </summary>
        public unsafe void setSingleStrobeHigh(int param0) 
{
        _pSingleStrobe->setSingleStrobeHigh(param0);
        }

        public unsafe int getSingleStrobeLow() 
{
        return _pSingleStrobe->getSingleStrobeLow();
        }

        public unsafe void setSingleStrobeLow(int param0) 
{
        _pSingleStrobe->setSingleStrobeLow(param0);
        }

        /// <summary>
        /// The limit and increment getters only read native values; nothing here enforces them.
        /// </summary>
        public unsafe int getSingleStrobeMinimum() 
{
        return _pSingleStrobe->getSingleStrobeMinimum();
        }

        public unsafe int getSingleStrobeMaximum() 
{
        return _pSingleStrobe->getSingleStrobeMaximum();
        }

        public unsafe int getSingleStrobeIncrement() 
{
        return _pSingleStrobe->getSingleStrobeIncrement();
        }

        /// <summary>
        /// Conversion happens entirely in native code. The int count goes in unchanged and a double
        /// comes back.
        /// </summary>
        public unsafe double getSingleStrobeCountsToMicros(int param0) 
{
        return _pSingleStrobe->getSingleStrobeCountsToMicros(param0);
        }

        /// <summary>
        /// Deletes the native object only when disposing is true, then clears the pointer.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pSingleStrobe);
                _pSingleStrobe = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
