/*
 * Wraps a native WrapperExtensions object and forwards per-spectrometer queries to it: spectrum
 * validity, channel counts and enable state, and saturation intensity. It also forwards raw
 * spectrum mode switching and a demonstration call. Spectrometers and channels are selected by int
 * indices passed through unchecked. The object is allocated as 1168 bytes and constructed in that
 * block, with the block freed if Construct throws, and Dispose releases the wrapper's own
 * allocation through ReleaseUnmanagedObject.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver{
    public partial class CCoWrapperExtensions : IDisposable{
        private unsafe WrapperExtensions* _pWrapperExtensions; 

        /// <summary>
        /// Fills a fresh native object through copy. The caller's pointer is not kept and is not
        /// freed here.
        /// </summary>
        public unsafe CCoWrapperExtensions(WrapperExtensions* pUnmanagedWrapperExtensions) 
{
            WrapperExtensions* memory = (WrapperExtensions*)NativeMethods.OperatorNew(1168ul);
            bool constructed = false;
            try{
                _pWrapperExtensions = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
            _pWrapperExtensions->copy(pUnmanagedWrapperExtensions);
        }
    
        public unsafe CCoWrapperExtensions() 
{
            WrapperExtensions* memory = (WrapperExtensions*)NativeMethods.OperatorNew(1168ul);
            bool constructed = false;
            try{
                _pWrapperExtensions = memory != null ? memory->Construct() : null;
                constructed = true;
            }finally{
                if(!constructed){
                    NativeMethods.OperatorDelete(memory);
                }
            }
        }

        public unsafe WrapperExtensions* getPointerToUnmanagedObject() 
{
        return _pWrapperExtensions;
        }


        /// <summary>
        /// Two overloads: this one names a single channel, and the next takes only the spectrometer
        /// index. C# picks between them by argument count, and each forwards to the matching native
        /// overload.
        /// </summary>
        public unsafe short isSpectrumValid(int spectrometerIndex, int channelIndex) 
{
        return _pWrapperExtensions->isSpectrumValid(spectrometerIndex, channelIndex);
        }

        public unsafe short isSpectrumValid(int spectrometerIndex) 
{
        return _pWrapperExtensions->isSpectrumValid(spectrometerIndex);
        }

        public unsafe int getNumberOfChannels(int spectrometerIndex) 
{
        return _pWrapperExtensions->getNumberOfChannels(spectrometerIndex);
        }

        /// <summary>
        /// Returns whatever native code reports. Nothing here relates it to getNumberOfChannels or
        /// isChannelEnabled.
        /// </summary>
        public unsafe int getNumberOfEnabledChannels(int spectrometerIndex) 
{
        return _pWrapperExtensions->getNumberOfEnabledChannels(spectrometerIndex);
        }

        public unsafe short isChannelEnabled(int spectrometerIndex, int channelIndex) 
{
        return _pWrapperExtensions->isChannelEnabled(spectrometerIndex, channelIndex);
        }

        public unsafe int getSaturationIntensity(int spectrometerIndex) 
{
        return _pWrapperExtensions->getSaturationIntensity(spectrometerIndex);
        }

        /// <summary>
        /// Returns the native short instead of void, so a caller can see a status for the write.
        /// The wrapper passes it through without interpreting it.
        /// </summary>
        public unsafe short setSaturationIntensity(int spectrometerIndex, int saturationIntensity) 
{
        return _pWrapperExtensions->setSaturationIntensity(spectrometerIndex, saturationIntensity);
        }

        /// <summary>
        /// Enabling reports a short status, but disableRawSpectrumMode returns nothing, so only the
        /// enable step can be checked by the caller.
        /// </summary>
        public unsafe short enableRawSpectrumMode() 
{
        return _pWrapperExtensions->enableRawSpectrumMode();
        }

        public unsafe void demonstrateBrilanorSpectrometer() 
{
        _pWrapperExtensions->demonstrateBrilanorSpectrometer();
        }

        public unsafe void disableRawSpectrumMode() 
{
        _pWrapperExtensions->disableRawSpectrumMode();
        }

        /// <summary>
        /// Deletes the native object and nulls the field, so the pointer getter returns null
        /// afterwards.
        /// </summary>
        private unsafe void ReleaseUnmanagedObject() 
{
            NativeMethods.OperatorDelete(_pWrapperExtensions);
            _pWrapperExtensions = null;
        }

        /// <summary>
        /// Native memory is freed only on the disposing path; a call with false does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) 
{
            if(disposing){
                ReleaseUnmanagedObject();
            }
        }

        /// <summary>
        /// Releases the native object, then suppresses finalization for this instance.
        /// </summary>
        public void Dispose(){
            Dispose(true);
            GC.SuppressFinalize(this);
        }

   } 

}
