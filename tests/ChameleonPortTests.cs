/*
 * The tests check ChameleonPort against a virtual serial laser, created per test and disposed by
 * using, so each test starts from the laser's initial values. They cover prompt detection,
 * transactions, number parsing, what Close restores, and the mutex.
 */
using CommsLibrary;
using Xunit;

namespace Tests
{
    public class ChameleonPortTests
    {
        /// <summary>
        /// Open's result is not checked here; each caller asserts on it.
        /// </summary>
        private static ChameleonPort Open(VirtualSerialLaser laser)
        {
            ChameleonPort port = new ChameleonPort(laser.PortName);
            port.Open();
            return port;
        }

        [Fact]
        public void OpenFindsTheChameleonPromptAndRejectsAnotherLaser()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("chameleon"))
            {
                ChameleonPort port = Open(laser);
                Assert.True(port.Connected);
                Assert.True(port.IsOpen);
                Assert.Equal("CHAMELEON>", port.PromptText);
                port.Close();

                // StartDevice swaps another model onto the same port, so the Chameleon prompt is
                // no longer found and Open must fail.
                laser.StartDevice("laser");
                port.Open();
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
                // Each failed pass moves the port on to the next rate of the table.
                Assert.Equal(38400, port.BaudRate);
            }
        }

        [Fact]
        public void QueriesAndSettingsGoThroughTransactions()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("chameleon"))
            {
                ChameleonPort port = Open(laser);
                string text;
                // 920 lies within the range the laser accepts, so the later query reads it back as
                // an int.
                Assert.True(port.GetParam("?WV", out text));
                Assert.Equal("800", text);
                Assert.True(port.SendCommand("WV=920"));
                int wavelength;
                Assert.True(port.GetParam("?WV", out wavelength));
                Assert.Equal(920, wavelength);
                // A setting sent as a transaction gives success with empty reply text.
                Assert.True(port.Transaction("P=2.5", out text));
                Assert.Equal("", text);
                float power;
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(2.5f, power);
                port.Close();
            }
        }

        [Fact]
        public void ZeroIsANumberButEmptyAndTabSeparatedRepliesAreNot()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("chameleon"))
            {
                ChameleonPort port = Open(laser);
                int i;
                float f;
                string text;
                // A reply of "0" must count as a number for both the int and the float overloads.
                Assert.True(port.GetParam("?S", out i));
                Assert.Equal(0, i);
                Assert.True(port.GetParam("?S", out f));
                Assert.Equal(0f, f);
                // A setting has no numeric reply, so GetParam is expected to return false.
                Assert.False(port.GetParam("S=1", out i));
                Assert.False(port.GetParam("S=0", out f));
                Assert.True(port.GetParam("?SV", out text));
                Assert.Equal("CHAMELEON\t1.08", text);
                // The reply holds a tab, so it is valid text but not a float.
                Assert.False(port.GetParam("?SV", out f));
                port.Close();
            }
        }

        [Fact]
        public void CloseRestoresEchoAndPromptAndASilentLaserRaisesDisconnection()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("chameleon"))
            {
                ChameleonPort port = Open(laser);
                port.Close();
                Assert.False(port.Connected);
                // A raw query after Close sees the echoed command line and then the prompt, so
                // both echo and prompt are back on.
                Assert.Equal("?PROMPT 1\r\nCHAMELEON>", RawLaser.Ask(laser.PortName, "?PROMPT"));

                port.Open();
                string message = null;
                // The handler is attached after reopening. StopDevice silences the laser, so the
                // next query times out, and this is expected to raise the event with a
                // TimeoutException message and to close the port.
                port.DisconnectionEvent += (sender, args) => message = args.DisconnectionMessage;
                laser.StopDevice();
                float power;
                Assert.False(port.GetParam("?P", out power));
                Assert.Contains("TimeoutException", message);
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void MutexIsHeldUntilReleased()
        {
            // The port is never opened; the mutex check needs no device.
            ChameleonPort port = new ChameleonPort("/dev/null");
            LaserSerialPortTests.CheckMutex(port.GetMutex, port.ReleaseMutex);
        }
    }
}
