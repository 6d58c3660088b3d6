/*
 * Wraps a native STSBench object and forwards a definition check and shutter queries and settings
 * to it. The flags travel as shorts in both directions without being turned into bool. The object
 * is allocated as 1168 bytes and constructed in that block, with the block freed if Construct
 * throws. The pointer overload copies from an existing object, and Dispose frees the wrapper's own
 * allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoSTSBench : IDisposable{
        private unsafe STSBench* _pSTSBench; 

        /// <summary>
        /// Copies from the caller's native object; the passed pointer is not stored and is not
        /// freed here.
        /// </summary>
        public unsafe CCoSTSBench(STSBench* pUnmanagedSTSBench) 
{
            STSBench* memory = (STSBench*)NativeMethods.OperatorNew(1168ul);
            bool constructed = false;
            try{
                _pSTSBench = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pSTSBench->copy(pUnmanagedSTSBench);
        }
    
        public unsafe CCoSTSBench() 
{
            STSBench* memory = (STSBench*)NativeMethods.OperatorNew(1168ul);
            bool constructed = false;
            try{
                _pSTSBench = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe STSBench* getPointerToUnmanagedObject() 
{
        return _pSTSBench;
        }


        /// <summary>
        /// Returns the native short as is, so callers must test for nonzero themselves rather than
        /// expect a bool.
        /// </summary>
        public unsafe short isDefined() 
{
        return _pSTSBench->isDefined();
        }

        /// <summary>
        /// The shutter value is a short forwarded untranslated. The wrapper does not compare it
        /// with hasShutter.
        /// </summary>
        public unsafe void setUsableShutter(short shutter) 
{
        _pSTSBench->setUsableShutter(shutter);
        }

        public unsafe short hasShutter() 
{
        return _pSTSBench->hasShutter();
        }

        /// <summary>
        /// Frees the native object only when disposing is true, and nulls the field afterwards.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pSTSBench);
                _pSTSBench = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
