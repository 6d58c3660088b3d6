/*
 * Holds a native NonlinearityCorrectionProvider object and offers only its lifetime and its raw
 * pointer, with no forwarding methods. The object is allocated as 1088 bytes and constructed in
 * that block, with the block freed if Construct throws. The pointer overload then copies from an
 * existing native object. Dispose deletes the wrapper's own allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoNonlinearityCorrectionProvider : IDisposable{
        private unsafe NonlinearityCorrectionProvider* _pNonlinearityCorrectionProvider; 

        /// <summary>
        /// The caller's pointer is only handed to copy; ownership of the source object stays with
        /// the caller.
        /// </summary>
        public unsafe CCoNonlinearityCorrectionProvider(NonlinearityCorrectionProvider* pUnmanagedNonlinearityCorrectionProvider) 
{
            NonlinearityCorrectionProvider* memory = (NonlinearityCorrectionProvider*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pNonlinearityCorrectionProvider = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pNonlinearityCorrectionProvider->copy(pUnmanagedNonlinearityCorrectionProvider);
        }
    
        public unsafe CCoNonlinearityCorrectionProvider() 
{
            NonlinearityCorrectionProvider* memory = (NonlinearityCorrectionProvider*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pNonlinearityCorrectionProvider = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        /// <summary>
        /// The pointer is lent, not transferred, and becomes null after Dispose.
        /// </summary>
        public unsafe NonlinearityCorrectionProvider* getPointerToUnmanagedObject() 
{
        return _pNonlinearityCorrectionProvider;
        }


        /// <summary>
        /// Releases the native object only when disposing is true.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pNonlinearityCorrectionProvider);
                _pNonlinearityCorrectionProvider = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
