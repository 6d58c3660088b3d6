/*
 * Manages the lifetime of a native Version object allocated as 1072 bytes. The object is
 * constructed in that block, and the block is freed if Construct throws. The pointer overload
 * copies from an existing object. The only other member hands out the raw pointer, and Dispose
 * deletes it.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoVersion : IDisposable{
        /// <summary>
        /// Version is looked up in the OmniDriver namespace before the System import is consulted,
        /// so it names the native type with Construct and copy, not System.Version.
        /// </summary>
        private unsafe Version* _pVersion; 

        /// <summary>
        /// The caller's pointer is only read through copy and stays owned by the caller.
        /// </summary>
        public unsafe CCoVersion(Version* pUnmanagedVersion) 
{
            Version* memory = (Version*)NativeMethods.OperatorNew(1072ul);
            bool constructed = false;
            try{
                _pVersion = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pVersion->copy(pUnmanagedVersion);
        }
    
        public unsafe CCoVersion() 
{
            Version* memory = (Version*)NativeMethods.OperatorNew(1072ul);
            bool constructed = false;
            try{
                _pVersion = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe Version* getPointerToUnmanagedObject() 
{
        return _pVersion;
        }


        /// <summary>
        /// Releases the native object only when disposing is true, and clears the field afterwards.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pVersion);
                _pVersion = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
