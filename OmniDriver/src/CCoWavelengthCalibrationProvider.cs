/*
 * Holds a native WavelengthCalibrationProvider object and exposes only its raw pointer and its
 * lifetime, with no forwarding methods. The object is allocated as 1088 bytes and constructed in
 * that block, with the block freed if Construct throws. The pointer overload copies from an
 * existing native object, and Dispose deletes the wrapper's own allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoWavelengthCalibrationProvider : IDisposable{
        private unsafe WavelengthCalibrationProvider* _pWavelengthCalibrationProvider; 

        /// <summary>
        /// Copies from the given native object. The source pointer is not stored, so freeing it
        /// stays with its owner.
        /// </summary>
        public unsafe CCoWavelengthCalibrationProvider(WavelengthCalibrationProvider* pUnmanagedWavelengthCalibrationProvider) 
{
            WavelengthCalibrationProvider* memory = (WavelengthCalibrationProvider*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pWavelengthCalibrationProvider = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pWavelengthCalibrationProvider->copy(pUnmanagedWavelengthCalibrationProvider);
        }
    
        public unsafe CCoWavelengthCalibrationProvider() 
{
            WavelengthCalibrationProvider* memory = (WavelengthCalibrationProvider*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pWavelengthCalibrationProvider = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        /// <summary>
        /// Lends the pointer without transferring ownership; it becomes null after Dispose.
        /// </summary>
        public unsafe WavelengthCalibrationProvider* getPointerToUnmanagedObject() 
{
        return _pWavelengthCalibrationProvider;
        }


        /// <summary>
        /// Deletes the native object only when disposing is true.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pWavelengthCalibrationProvider);
                _pWavelengthCalibrationProvider = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
