/*
 * Wraps a native StrayLightCorrection object and forwards reads and writes of stray-light values
 * selected by an int. The setter takes the value first and the int second, the reverse of the
 * getter's single argument. The object is allocated as 1088 bytes and constructed in that block,
 * with the block freed if Construct throws. The pointer overload copies from an existing object,
 * and Dispose frees the wrapper's own allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoStrayLightCorrection : IDisposable{
        private unsafe StrayLightCorrection* _pStrayLightCorrection; 

        /// <summary>
        /// The source pointer is passed to copy and not retained, so its lifetime stays with the
        /// caller.
        /// </summary>
        public unsafe CCoStrayLightCorrection(StrayLightCorrection* pUnmanagedStrayLightCorrection) 
{
            StrayLightCorrection* memory = (StrayLightCorrection*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pStrayLightCorrection = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pStrayLightCorrection->copy(pUnmanagedStrayLightCorrection);
        }
    
        public unsafe CCoStrayLightCorrection() 
{
            StrayLightCorrection* memory = (StrayLightCorrection*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pStrayLightCorrection = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe StrayLightCorrection* getPointerToUnmanagedObject() 
{
        return _pStrayLightCorrection;
        }


        /// <summary>
        /// param0 is forwarded without a bounds check.
        /// </summary>
        public unsafe double getStrayLight(int param0) 
{
        return _pStrayLightCorrection->getStrayLight(param0);
        }

        /// <summary>
        /// Argument order is value then int. Swapping them would not compile only because the types
        /// differ, so a double written as an int literal would still be accepted.
        /// </summary>
        public unsafe void setStrayLight(double param0, int param1) 
{
        _pStrayLightCorrection->setStrayLight(param0, param1);
        }

        /// <summary>
        /// Frees the native object only when disposing is true.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pStrayLightCorrection);
                _pStrayLightCorrection = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
