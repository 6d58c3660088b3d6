/*
 * Forwards pin-level operations to a native GPIO value held in memory that this instance allocates
 * and frees. Value, direction and mux each come in three forms: one bit by index, an Int16
 * bitmask, or a whole NETBitSet whose unmanaged object is dereferenced and handed over. Pin and
 * bit counts are read back through getNumberOfPins and getTotalGPIOBits.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETGPIO : IDisposable
    {
        unsafe OmniDriver.GPIO* _pGPIO;


        public unsafe NETGPIO(OmniDriver.GPIO* pUnmanagedGPIO)
        {
            _pGPIO = (OmniDriver.GPIO*)Marshal.AllocHGlobal(sizeof(OmniDriver.GPIO)).ToPointer();
            *_pGPIO = new OmniDriver.GPIO();
            _pGPIO->Copy(pUnmanagedGPIO);
        }

        public unsafe NETGPIO()
        {
            _pGPIO = (OmniDriver.GPIO*)Marshal.AllocHGlobal(sizeof(OmniDriver.GPIO)).ToPointer();
            *_pGPIO = new OmniDriver.GPIO();

        }

        public unsafe OmniDriver.GPIO* getPointerToUnmanagedObject() { return _pGPIO; }

        public unsafe int getValueBit(int param0)
        {
            return _pGPIO->getValueBit(param0);
        }

        /// <summary>
        /// The NETBitSet argument must be non-null and not disposed, because its unmanaged pointer
        /// is dereferenced here; the same holds for setDirectionAllBits and setMuxAllBits.
        /// </summary>
        public unsafe void setValueAllBits(NETBitSet param0)
        {
            _pGPIO->setValueAllBits(*(param0.getPointerToUnmanagedObject()));
        }

        public unsafe void setValueBitmask(System.Int16 param0)
        {
            _pGPIO->setValueBitmask(param0);
        }

        /// <summary>
        /// Both arguments go to the native setValueBit unchanged, with no managed range check
        /// against getNumberOfPins or getTotalGPIOBits.
        /// </summary>
        public unsafe void setValueBit(int param0, System.Int16 param1)
        {
            _pGPIO->setValueBit(param0, param1);
        }

        public unsafe void setDirectionAllBits(NETBitSet param0)
        {
            _pGPIO->setDirectionAllBits(*(param0.getPointerToUnmanagedObject()));
        }

        public unsafe void setDirectionBitmask(System.Int16 param0)
        {
            _pGPIO->setDirectionBitmask(param0);
        }

        public unsafe void setDirectionBit(int param0, System.Int16 param1)
        {
            _pGPIO->setDirectionBit(param0, param1);
        }

        public unsafe int getNumberOfPins()
        {
            return _pGPIO->getNumberOfPins();
        }

        public unsafe void setMuxAllBits(NETBitSet param0)
        {
            _pGPIO->setMuxAllBits(*(param0.getPointerToUnmanagedObject()));
        }

        public unsafe void setMuxBitmask(System.Int16 param0)
        {
            _pGPIO->setMuxBitmask(param0);
        }

        public unsafe void setMuxBit(int param0, System.Int16 param1)
        {
            _pGPIO->setMuxBit(param0, param1);
        }

        public unsafe int getTotalGPIOBits()
        {
            return _pGPIO->getTotalGPIOBits();
        }


        /// <summary>
        /// The block is freed only when disposing is true, and the pointer is null afterwards, so
        /// no forwarding call may follow.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pGPIO));
                _pGPIO = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
