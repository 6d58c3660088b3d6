/*
 * Manages the lifetime of a native SPIBus object allocated as 1048 bytes. The object is
 * constructed in that block, and the block is freed if Construct throws. The pointer overload
 * copies from an existing native object. The only other member hands out the raw pointer, and
 * Dispose deletes it.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoSPIBus : IDisposable{
        private unsafe SPIBus* _pSPIBus; 

        /// <summary>
        /// The source pointer goes to copy and is not kept, so the caller still owns it.
        /// </summary>
        public unsafe CCoSPIBus(SPIBus* pUnmanagedSPIBus) 
{
            SPIBus* memory = (SPIBus*)NativeMethods.OperatorNew(1048ul);
            bool constructed = false;
            try{
                _pSPIBus = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pSPIBus->copy(pUnmanagedSPIBus);
        }
    
        public unsafe CCoSPIBus() 
{
            SPIBus* memory = (SPIBus*)NativeMethods.OperatorNew(1048ul);
            bool constructed = false;
            try{
                _pSPIBus = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        /// <summary>
        /// Returns the owned pointer without transferring it; it becomes null after Dispose.
        /// </summary>
        public unsafe SPIBus* getPointerToUnmanagedObject() 
{
        return _pSPIBus;
        }


        /// <summary>
        /// Deletes the native object only when disposing is true, then clears the field.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pSPIBus);
                _pSPIBus = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
