/*
 * Wraps a native UV_VIS_LightSource object and forwards lamp on/off flags, separate VIS and UV
 * intensities, pot values and intensity limits to it. Flags and intensities travel as shorts,
 * while the limit and increment getters return ints. The wrapper does no range check between them,
 * so staying within getLampIntensityMinimum and getLampIntensityMaximum is left to callers or
 * native code. The object is allocated as 1152 bytes and constructed in that block, with the block
 * freed if Construct throws. Dispose frees the wrapper's own allocation.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoUV_VIS_LightSource : IDisposable{
        private unsafe UV_VIS_LightSource* _pUV_VIS_LightSource; 

        /// <summary>
        /// Copies from the caller's native object into a freshly constructed one; the source
        /// pointer is not stored.
        /// </summary>
        public unsafe CCoUV_VIS_LightSource(UV_VIS_LightSource* pUnmanagedUV_VIS_LightSource) 
{
            UV_VIS_LightSource* memory = (UV_VIS_LightSource*)NativeMethods.OperatorNew(1152ul);
            bool constructed = false;
            try{
                _pUV_VIS_LightSource = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pUV_VIS_LightSource->copy(pUnmanagedUV_VIS_LightSource);
        }
    
        public unsafe CCoUV_VIS_LightSource() 
{
            UV_VIS_LightSource* memory = (UV_VIS_LightSource*)NativeMethods.OperatorNew(1152ul);
            bool constructed = false;
            try{
                _pUV_VIS_LightSource = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe UV_VIS_LightSource* getPointerToUnmanagedObject() 
{
        return _pUV_VIS_LightSource;
        }


        /// <summary>
        /// Takes no arguments, so whatever values it applies come from native state.
        /// </summary>
        public unsafe void setPowerUpPOTValues() 
{
        _pUV_VIS_LightSource->setPowerUpPOTValues();
        }

        /// <summary>
        /// Both ints are forwarded unchanged, in the order given.
        /// </summary>
        public unsafe void setPOTValue(int param0, int param1) 
{
        _pUV_VIS_LightSource->setPOTValue(param0, param1);
        }

        /// <summary>
        /// The flag is a short passed on untranslated. The VIS lamp has its own separate pair,
        /// setVisLampOn and isVisLampOn.
        /// </summary>
        public unsafe void setLampOn(short param0) 
{
        _pUV_VIS_LightSource->setLampOn(param0);
        }

        /// <summary>
        /// Returns the native short directly, so a caller should treat any nonzero value as true.
        /// </summary>
        public unsafe short isLampOn() 
{
        return _pUV_VIS_LightSource->isLampOn();
        }

        public unsafe void setVisLampOn(short param0) 
{
        _pUV_VIS_LightSource->setVisLampOn(param0);
        }

        public unsafe short isVisLampOn() 
{
        return _pUV_VIS_LightSource->isVisLampOn();
        }

        /// <summary>
        /// The intensity is narrowed to a short here, while the limits below come back as ints.
        /// Callers comparing against them must convert, because the compiler only widens short to
        /// int implicitly and never the other way.
        /// </summary>
        public unsafe void setVisLampIntensity(short param0) 
{
        _pUV_VIS_LightSource->setVisLampIntensity(param0);
        }

        public unsafe short getVisLampIntensity() 
{
        return _pUV_VIS_LightSource->getVisLampIntensity();
        }

        public unsafe void setUVLampIntensity(short param0) 
{
        _pUV_VIS_LightSource->setUVLampIntensity(param0);
        }

        public unsafe short getUVLampIntensity() 
{
        return _pUV_VIS_LightSource->getUVLampIntensity();
        }

        /// <summary>
        /// These limit getters only report native values; no setter in this wrapper consults them.
        /// </summary>
        public unsafe int getLampIntensityMinimum() 
{
        return _pUV_VIS_LightSource->getLampIntensityMinimum();
        }

        public unsafe int getLampIntensityMaximum() 
{
        return _pUV_VIS_LightSource->getLampIntensityMaximum();
        }

        public unsafe int getLampIntensityIncrement() 
{
        return _pUV_VIS_LightSource->getLampIntensityIncrement();
        }

        /// <summary>
        /// Deletes the native object only when disposing is true, then nulls the field.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                NativeMethods.OperatorDelete(_pUV_VIS_LightSource);
                _pUV_VIS_LightSource = null;
            }
        }

        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
