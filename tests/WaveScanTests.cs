/*
 * Checks the WaveScan spectrometer driver in three cases: a program answers on the port, nothing
 * listens, or a listener accepts and at once drops each connection. Each test first calls the
 * static GetDevices and reads the static DeviceList, then builds a device for serial WS-0815,
 * opens it, and checks IsOpen and GetParam.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CommsLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The driver talks to the WaveScan program on the fixed port 127.0.0.1:51123, so these tests
    /// run one after another, each with the program started or not.
    /// </summary>
    public class WaveScanTests
    {
        [Fact]
        public void GetDevicesListsTheSpectrometerAndItsPeakAndWidthAreRead()
        {
            // These arguments set the values the asserts below expect: centre 1030.4, FWHM 6.5 and
            // serial WS-0815.
            using (new StandInProcess("wavescan --centre 1030.4 --fwhm 6.5 --serial WS-0815"))
            {
                WaveScanSpectrometerDevice.GetDevices();
                Assert.Equal(new[] { "WS-0815" }, WaveScanSpectrometerDevice.DeviceList.Keys);

                WaveScanSpectrometerDevice wavescan = new WaveScanSpectrometerDevice("WS-0815");
                wavescan.Open();
                Assert.True(wavescan.IsOpen);

                float peak, width;
                Assert.True(wavescan.GetParam("PeakWavelength", out peak));
                Assert.Equal(1030.4f, peak);
                Assert.True(wavescan.GetParam("GetFWHM", out width));
                Assert.Equal(6.5f, width);
                int whole;
                // Reading the same parameter into an int must give 1030 from 1030.4.
                Assert.True(wavescan.GetParam("PeakWavelength", out whole));
                Assert.Equal(1030, whole);
                string text;
                Assert.True(wavescan.GetParam("GetFWHM", out text));
                // The expected text is built with 6.5f.ToString(), so it follows the current
                // culture and holds whether the decimal separator is a dot or a comma.
                Assert.Equal(6.5f.ToString(), text);

                wavescan.Close();
                Assert.False(wavescan.IsOpen);
                // Once the device is closed, reading a parameter must fail and return false.
                Assert.False(wavescan.GetParam("PeakWavelength", out peak));
            }
        }

        [Fact]
        public void WithoutTheProgramNoDeviceIsListedAndOpenFails()
        {
            WaveScanSpectrometerDevice.GetDevices();
            Assert.Empty(WaveScanSpectrometerDevice.DeviceList);

            WaveScanSpectrometerDevice wavescan = new WaveScanSpectrometerDevice("WS-0815");
            wavescan.Open();
            Assert.False(wavescan.IsOpen);
            float peak;
            Assert.False(wavescan.GetParam("PeakWavelength", out peak));
        }

        [Fact]
        public void AProgramThatClosesWithoutReplyingListsNoDeviceAndOpenFails()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 51123);
            // ReuseAddress lets the bind succeed even if earlier tests' connections left the port
            // in TIME_WAIT.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            // The background loop closes every accepted client at once and never reads or writes,
            // so the driver gets a connection but no reply.
            Task.Run(() => { while (true) listener.AcceptTcpClient().Close(); });
            try
            {
                WaveScanSpectrometerDevice.GetDevices();
                Assert.Empty(WaveScanSpectrometerDevice.DeviceList);

                WaveScanSpectrometerDevice wavescan = new WaveScanSpectrometerDevice("WS-0815");
                wavescan.Open();
                Assert.False(wavescan.IsOpen);
            }
            finally
            {
                // Stopping in finally frees the port for later tests even when an assert fails.
                listener.Stop();
            }
        }
    }
}
