/*
 * Wraps a native LightSource value in an unmanaged block that each instance allocates and frees,
 * and forwards light-source queries and settings to it. getLightSourceModuleCount takes no
 * argument and getLightSourceCount takes one int. The enable and intensity getters and setters all
 * take the same two leading ints in the same order, and the setters add an Int16 or double value.
 */
using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    public partial class NETLightSource : IDisposable
    {
        unsafe OmniDriver.LightSource* _pLightSource;


        public unsafe NETLightSource(OmniDriver.LightSource* pUnmanagedLightSource)
        {
            // The caller's pointer is read only by Copy and is not stored, so later calls act on
            // this instance's own block.
            _pLightSource = (OmniDriver.LightSource*)Marshal.AllocHGlobal(sizeof(OmniDriver.LightSource)).ToPointer();
            *_pLightSource = new OmniDriver.LightSource();
            _pLightSource->Copy(pUnmanagedLightSource);
        }

        public unsafe NETLightSource()
        {
            _pLightSource = (OmniDriver.LightSource*)Marshal.AllocHGlobal(sizeof(OmniDriver.LightSource)).ToPointer();
            *_pLightSource = new OmniDriver.LightSource();

        }

        public unsafe OmniDriver.LightSource* getPointerToUnmanagedObject() { return _pLightSource; }

        public unsafe int getLightSourceModuleCount()
        {
            return _pLightSource->getLightSourceModuleCount();
        }

        public unsafe int getLightSourceCount(int param0)
        {
            return _pLightSource->getLightSourceCount(param0);
        }

        public unsafe void setLightSourceEnable(int param0, int param1, System.Int16 param2)
        {
            _pLightSource->setLightSourceEnable(param0, param1, param2);
        }

        public unsafe System.Int16 getLightSourceEnable(int param0, int param1)
        {
            return _pLightSource->getLightSourceEnable(param0, param1);
        }

        public unsafe void setLightSourceIntensity(int param0, int param1, double param2)
        {
            _pLightSource->setLightSourceIntensity(param0, param1, param2);
        }

        public unsafe double getLightSourceIntensity(int param0, int param1)
        {
            return _pLightSource->getLightSourceIntensity(param0, param1);
        }


        /// <summary>
        /// Only the disposing path frees the block and nulls the pointer; the public Dispose then
        /// suppresses finalization.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pLightSource));
                _pLightSource = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
