/*
 * Wraps a native LS450_Functions object and forwards LED mode, coefficient transfer, and load and
 * save calls to it. The constructors allocate 1136 bytes and construct the object in that block,
 * freeing the block if Construct throws. The pointer overload then copies from an existing native
 * object. Dispose deletes only the wrapper's own allocation and nulls the field.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoLS450_Functions : IDisposable{
        private unsafe LS450_Functions* _pLS450_Functions; 

        /// <summary>
        /// The given pointer is only read through copy and is not kept, so its owner stays
        /// responsible for freeing it.
        /// </summary>
        public unsafe CCoLS450_Functions(LS450_Functions* pUnmanagedLS450_Functions) 
{
            LS450_Functions* memory = (LS450_Functions*)NativeMethods.OperatorNew(1136ul);
            bool constructed = false;
            try{
                _pLS450_Functions = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pLS450_Functions->copy(pUnmanagedLS450_Functions);
        }
    
        public unsafe CCoLS450_Functions() 
{
            // If Construct throws, the finally block frees the 1136-byte block before the
            // exception leaves the constructor.
            LS450_Functions* memory = (LS450_Functions*)NativeMethods.OperatorNew(1136ul);
            bool constructed = false;
            try{
                _pLS450_Functions = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe LS450_Functions* getPointerToUnmanagedObject() 
{
        return _pLS450_Functions;
        }


        public unsafe void setLEDMode(short param0) 
{
        _pLS450_Functions->setLEDMode(param0);
        }

        /// <summary>
        /// Passes the raw native pointer borrowed from the coefficients wrapper, so that wrapper
        /// must stay undisposed for as long as native code uses it. A null argument throws before
        /// native code is reached.
        /// </summary>
        public unsafe void setLS450Coefficients(CCoLS450Coefficients param0) 
{
        _pLS450_Functions->setLS450Coefficients(param0.getPointerToUnmanagedObject());
        }

        /// <summary>
        /// Same pointer hand-off and the same lifetime rule for param0 as setLS450Coefficients.
        /// </summary>
        public unsafe void setAllLS450Info(CCoLS450Coefficients param0) 
{
        _pLS450_Functions->setAllLS450Info(param0.getPointerToUnmanagedObject());
        }

        public unsafe void loadInfo() 
{
        _pLS450_Functions->loadInfo();
        }

        public unsafe void saveInfo() 
{
        _pLS450_Functions->saveInfo();
        }

        public unsafe void loadLS450CoefficientsFromEEPROM() 
{
        _pLS450_Functions->loadLS450CoefficientsFromEEPROM();
        }

        /// <summary>
        /// Deletes the native object only when disposing is true and then clears the field. No
        /// forwarding method may run after this.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pLS450_Functions);
                _pLS450_Functions = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
