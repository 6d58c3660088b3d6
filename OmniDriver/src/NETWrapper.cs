using System;
using System.Runtime.InteropServices;

namespace OmniDriver
{
    /// <summary>
    /// The driver's main object. Nothing native exists until CreateWrapper; spectrometers are then
    /// addressed by index, from 0 to openAllSpectrometers() - 1.
    /// </summary>
    public partial class NETWrapper : IDisposable
    {
        unsafe OmniDriver.Wrapper* _pWrapper;


        public unsafe void CreateWrapper()
        {
            _pWrapper = (OmniDriver.Wrapper*)Marshal.AllocHGlobal(sizeof(OmniDriver.Wrapper)).ToPointer();
            *_pWrapper = new OmniDriver.Wrapper();
        }

        public unsafe int openAllSpectrometers()
        {
            return _pWrapper->openAllSpectrometers();
        }

        public unsafe void closeAllSpectrometers()
        {
            _pWrapper->closeAllSpectrometers();
        }

        /// <summary>
        /// The native strings are null-terminated ASCII owned by the native object; they are copied
        /// here. A spectrometer that is not open gives null.
        /// </summary>
        public unsafe string getName(int param0)
        {
            return Marshal.PtrToStringAnsi(new IntPtr(_pWrapper->getName(param0)));
        }

        public unsafe string getSerialNumber(int param0)
        {
            return Marshal.PtrToStringAnsi(new IntPtr(_pWrapper->getSerialNumber(param0)));
        }

        public unsafe void setExternalTriggerMode(int param0, int param1)
        {
            _pWrapper->setExternalTriggerMode(param0, param1);
        }

        /// <summary>
        /// The integration time is in microseconds.
        /// </summary>
        public unsafe void setIntegrationTime(int param0, int param1)
        {
            _pWrapper->setIntegrationTime(param0, param1);
        }

        public unsafe void setBoxcarWidth(int param0, int param1)
        {
            _pWrapper->setBoxcarWidth(param0, param1);
        }

        /// <summary>
        /// One value per pixel, read into a managed array; empty for a spectrometer that is not open.
        /// </summary>
        public unsafe double[] getSpectrum(int param0)
        {
            double[] spectrum = new double[_pWrapper->getNumberOfPixels(param0)];
            fixed (double* p = spectrum)
                _pWrapper->getSpectrum(param0, p);
            return spectrum;
        }

        public unsafe double[] getWavelengths(int param0)
        {
            double[] wavelengths = new double[_pWrapper->getNumberOfPixels(param0)];
            fixed (double* p = wavelengths)
                _pWrapper->getWavelengths(param0, p);
            return wavelengths;
        }


        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Marshal.FreeHGlobal(new IntPtr(_pWrapper));
                _pWrapper = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
