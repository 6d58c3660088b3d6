/*
 * Wraps a native LightSource object and forwards module and source counts, per-source enable flags
 * and intensities to it. Every index and value is passed through unchanged, and the managed side
 * does no bounds checking. Construction allocates 1088 bytes and constructs the object in that
 * block, freeing the block if Construct throws. The pointer overload also copies from an existing
 * native object, and Dispose deletes only the wrapper's own allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoLightSource : IDisposable{
        private unsafe LightSource* _pLightSource; 

        /// <summary>
        /// Copies from the caller's native object into a fresh one. The source pointer is neither
        /// stored nor deleted here.
        /// </summary>
        public unsafe CCoLightSource(LightSource* pUnmanagedLightSource) 
{
            LightSource* memory = (LightSource*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pLightSource = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pLightSource->copy(pUnmanagedLightSource);
        }
    
        public unsafe CCoLightSource() 
{
            LightSource* memory = (LightSource*)NativeMethods.OperatorNew(1088ul);
            bool constructed = false;
            try{
                _pLightSource = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe LightSource* getPointerToUnmanagedObject() 
{
        return _pLightSource;
        }


        public unsafe int getLightSourceModuleCount() 
{
        return _pLightSource->getLightSourceModuleCount();
        }

        /// <summary>
        /// param0 is forwarded as given, so valid ranges are decided entirely by native code.
        /// </summary>
        public unsafe int getLightSourceCount(int param0) 
{
        return _pLightSource->getLightSourceCount(param0);
        }

        /// <summary>
        /// The two ints appear in the same order as in getLightSourceEnable. The flag is a short,
        /// not a bool, and is passed on untranslated.
        /// </summary>
        public unsafe void setLightSourceEnable(int param0, int param1, short param2) 
{
        _pLightSource->setLightSourceEnable(param0, param1, param2);
        }

        public unsafe short getLightSourceEnable(int param0, int param1) 
{
        return _pLightSource->getLightSourceEnable(param0, param1);
        }

        /// <summary>
        /// The intensity is a double handed to native code without conversion or clamping.
        /// </summary>
        public unsafe void setLightSourceIntensity(int param0, int param1, double param2) 
{
        _pLightSource->setLightSourceIntensity(param0, param1, param2);
        }

        public unsafe double getLightSourceIntensity(int param0, int param1) 
{
        return _pLightSource->getLightSourceIntensity(param0, param1);
        }

        /// <summary>
        /// Frees the native object only when disposing is true, then nulls the field so the
        /// released address is not returned again.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pLightSource);
                _pLightSource = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
