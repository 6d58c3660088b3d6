/*
 * Wraps a native LS450Coefficients object that lives on the unmanaged heap. It exposes the
 * object's temperature calibration constants and four o2 coefficient groups (IO, K, K1 and K2,
 * each with No, 0, 1 and 2 entries) as get/set pairs that forward straight to native code. Both
 * constructors allocate and construct the native object, and one of them then fills it from an
 * existing native instance. The wrapper frees only the object it allocated, lends out the raw
 * pointer through getPointerToUnmanagedObject (for example to CCoLS450_Functions), and deletes the
 * object on Dispose, after which the field is null.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoLS450Coefficients : IDisposable{
        /// <summary>
        /// Pointer to the native object this wrapper allocated itself. It is null after Dispose,
        /// and every forwarding method dereferences it without a null check, so no method may be
        /// called once the wrapper is disposed.
        /// </summary>
        private unsafe LS450Coefficients* _pLS450Coefficients; 

        /// <summary>
        /// Builds a fresh native object and then calls copy with the given pointer, so its values
        /// come from the caller's object. The passed pointer is never stored or deleted, so the
        /// caller keeps ownership of it, and this wrapper frees only its own allocation.
        /// </summary>
        public unsafe CCoLS450Coefficients(LS450Coefficients* pUnmanagedLS450Coefficients) 
{
            // A raw native block of 1888 bytes is obtained first and constructed in a separate
            // step, so a failing Construct can be handled apart from the allocation.
            LS450Coefficients* memory = (LS450Coefficients*)NativeMethods.OperatorNew(1888ul);
            bool constructed = false;
            try{
                // A null block leaves the field null instead of calling Construct on it. The
                // pointer that Construct returns is the one stored.
                _pLS450Coefficients = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                // constructed is still false here only when Construct threw. In that case the
                // block is freed before the exception propagates, so the failed construction leaks
                // no native memory.
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pLS450Coefficients->copy(pUnmanagedLS450Coefficients);
        }
    
        /// <summary>
        /// Uses the same allocate-then-construct steps as the copying constructor but copies
        /// nothing, so the object keeps whatever state Construct gives it.
        /// </summary>
        public unsafe CCoLS450Coefficients() 
{
            LS450Coefficients* memory = (LS450Coefficients*)NativeMethods.OperatorNew(1888ul);
            bool constructed = false;
            try{
                _pLS450Coefficients = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        /// <summary>
        /// Returns the pointer without giving up ownership. Callers must not delete it and must
        /// stop using it once this wrapper is disposed; after that it returns null.
        /// </summary>
        public unsafe LS450Coefficients* getPointerToUnmanagedObject() 
{
        return _pLS450Coefficients;
        }


        /// <summary>
        /// This accessor and all the get/set pairs below pass a single double through to the native
        /// object. The managed side does no range checks and no caching, so a set value is seen by
        /// the next get only through native state.
        /// </summary>
        public unsafe double getTemperatureCalibrationConstant1() 
{
        return _pLS450Coefficients->getTemperatureCalibrationConstant1();
        }

        public unsafe void setTemperatureCalibrationConstant1(double t) 
{
        _pLS450Coefficients->setTemperatureCalibrationConstant1(t);
        }

        public unsafe double getTemperatureCalibrationConstant0() 
{
        return _pLS450Coefficients->getTemperatureCalibrationConstant0();
        }

        public unsafe void setTemperatureCalibrationConstant0(double t) 
{
        _pLS450Coefficients->setTemperatureCalibrationConstant0(t);
        }

        public unsafe double geto2_IO_No() 
{
        return _pLS450Coefficients->geto2_IO_No();
        }

        public unsafe void seto2_IO_No(double o2) 
{
        _pLS450Coefficients->seto2_IO_No(o2);
        }

        public unsafe double geto2_IO_0() 
{
        return _pLS450Coefficients->geto2_IO_0();
        }

        public unsafe void seto2_IO_0(double o2) 
{
        _pLS450Coefficients->seto2_IO_0(o2);
        }

        public unsafe double geto2_IO_1() 
{
        return _pLS450Coefficients->geto2_IO_1();
        }

        public unsafe void seto2_IO_1(double o2) 
{
        _pLS450Coefficients->seto2_IO_1(o2);
        }

        public unsafe double geto2_IO_2() 
{
        return _pLS450Coefficients->geto2_IO_2();
        }

        public unsafe void seto2_IO_2(double o2) 
{
        _pLS450Coefficients->seto2_IO_2(o2);
        }

        public unsafe double geto2_K_No() 
{
        return _pLS450Coefficients->geto2_K_No();
        }

        public unsafe void seto2_K_No(double o2) 
{
        _pLS450Coefficients->seto2_K_No(o2);
        }

        public unsafe double geto2_K_0() 
{
        return _pLS450Coefficients->geto2_K_0();
        }

        public unsafe void seto2_K_0(double o2) 
{
        _pLS450Coefficients->seto2_K_0(o2);
        }

        public unsafe double geto2_K_1() 
{
        return _pLS450Coefficients->geto2_K_1();
        }

        public unsafe void seto2_K_1(double o2) 
{
        _pLS450Coefficients->seto2_K_1(o2);
        }

        public unsafe double geto2_K_2() 
{
        return _pLS450Coefficients->geto2_K_2();
        }

        public unsafe void seto2_K_2(double o2) 
{
        _pLS450Coefficients->seto2_K_2(o2);
        }

        public unsafe double geto2_K1_No() 
{
        return _pLS450Coefficients->geto2_K1_No();
        }

        public unsafe void seto2_K1_No(double o2) 
{
        _pLS450Coefficients->seto2_K1_No(o2);
        }

        public unsafe double geto2_K1_0() 
{
        return _pLS450Coefficients->geto2_K1_0();
        }

        public unsafe void seto2_K1_0(double o2) 
{
        _pLS450Coefficients->seto2_K1_0(o2);
        }

        public unsafe double geto2_K1_1() 
{
        return _pLS450Coefficients->geto2_K1_1();
        }

        public unsafe void seto2_K1_1(double o2) 
{
        _pLS450Coefficients->seto2_K1_1(o2);
        }

        public unsafe double geto2_K1_2() 
{
        return _pLS450Coefficients->geto2_K1_2();
        }

        public unsafe void seto2_K1_2(double o2) 
{
        _pLS450Coefficients->seto2_K1_2(o2);
        }

        public unsafe double geto2_K2_No() 
{
        return _pLS450Coefficients->geto2_K2_No();
        }

        public unsafe void seto2_K2_No(double o2) 
{
        _pLS450Coefficients->seto2_K2_No(o2);
        }

        public unsafe double geto2_K2_0() 
{
        return _pLS450Coefficients->geto2_K2_0();
        }

        public unsafe void seto2_K2_0(double o2) 
{
        _pLS450Coefficients->seto2_K2_0(o2);
        }

        public unsafe double geto2_K2_1() 
{
        return _pLS450Coefficients->geto2_K2_1();
        }

        public unsafe void seto2_K2_1(double o2) 
{
        _pLS450Coefficients->seto2_K2_1(o2);
        }

        public unsafe double geto2_K2_2() 
{
        return _pLS450Coefficients->geto2_K2_2();
        }

        public unsafe void seto2_K2_2(double o2) 
{
        _pLS450Coefficients->seto2_K2_2(o2);
        }

        /// <summary>
        /// Deletes the native object and clears the field, so getPointerToUnmanagedObject returns
        /// null afterwards instead of a freed address.
        /// </summary>
        private unsafe void ReleaseUnmanagedObject() 
{
            NativeMethods.OperatorDelete(_pLS450Coefficients);
            _pLS450Coefficients = null;
        }

        /// <summary>
        /// Native memory is released only when disposing is true; a call with false does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                ReleaseUnmanagedObject();
            }
        }

        /// <summary>
        /// Frees the native object first, then tells the garbage collector that this instance needs
        /// no finalization.
        /// </summary>
        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
