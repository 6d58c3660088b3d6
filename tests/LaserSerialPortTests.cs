/*
 * Tests LaserSerialPort against a virtual laser started as laser, covering connection,
 * transactions, parsing, restoring the laser on Close, disconnection and the mutex. CheckMutex is
 * shared with MacallanPortTests, and RawLaser from the Fidelity tests reads the laser after Close.
 * The raw replies show that this dialect separates echo and value with a space and ends a line
 * with no terminator byte.
 */
using System;
using System.Threading;
using CommsLibrary;
using Xunit;

namespace Tests
{
    public class LaserSerialPortTests
    {
        /// <summary>The mutex is held by the thread that got it until that thread releases it.</summary>
        internal static void CheckMutex(Func<bool> getMutex, Action releaseMutex)
        {
            bool other = true;
            // tryOther runs getMutex on a fresh thread and releases the mutex there if it got it,
            // so a success never leaves it held by a finished thread. Join returns only because
            // getMutex does not wait while the main thread holds the mutex.
            Action tryOther = () => { Thread t = new Thread(() => { other = getMutex(); if (other) releaseMutex(); }); t.Start(); t.Join(); };
            Assert.True(getMutex());
            tryOther();
            Assert.False(other);
            releaseMutex();
            tryOther();
            Assert.True(other);
        }

        /// <summary>
        /// Does not check Connected; only the Open test does.
        /// </summary>
        private static LaserSerialPort Open(VirtualSerialLaser laser)
        {
            LaserSerialPort port = new LaserSerialPort(laser.PortName);
            port.Open();
            return port;
        }

        [Fact]
        public void OpenReadsThePromptAndASilentOrForeignLaserLeavesThePortClosed()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("laser"))
            {
                LaserSerialPort port = Open(laser);
                Assert.True(port.Connected);
                Assert.True(port.IsOpen);
                Assert.Equal("LASER>", port.PromptText);
                port.Close();

                // With the laser stopped, Open hears nothing at any rate it tries.
                laser.StopDevice();
                port.Open();
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
                // 9600 and then 19200 were tried; the next rate of the table is left set.
                Assert.Equal(38400, port.BaudRate);

                // A laser of another dialect answers lines but not "?C" headed by its command.
                laser.StartDevice("chameleon");
                port.Open();
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void QueriesAndSettingsGoThroughTransactions()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("laser"))
            {
                LaserSerialPort port = Open(laser);
                string text;
                Assert.True(port.GetParam("?P", out text));
                Assert.Equal("1.25", text);
                Assert.True(port.SendCommand("P=2.5"));
                float power;
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(2.5f, power);
                // A setting completes as a transaction with an empty reply; the read-back of 920
                // shows it took effect.
                Assert.True(port.Transaction("WV=920", out text));
                Assert.Equal("", text);
                int wavelength;
                Assert.True(port.GetParam("?WV", out wavelength));
                Assert.Equal(920, wavelength);
                // 5000 is refused with a reply starting ERROR, yet Transaction still returns true
                // because a reply came.
                Assert.True(port.Transaction("WV=5000", out text));
                Assert.StartsWith("ERROR", text);
                port.Close();
            }
        }

        [Fact]
        public void ZeroIsANumberButEmptyAndTabSeparatedRepliesAreNot()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("laser"))
            {
                LaserSerialPort port = Open(laser);
                int i;
                float f;
                string text;
                Assert.True(port.GetParam("?L", out i));
                Assert.Equal(0, i);
                Assert.True(port.GetParam("?L", out f));
                Assert.Equal(0f, f);
                // Settings answer with no value, so the numeric GetParam forms return false for
                // them.
                Assert.False(port.GetParam("S=1", out i));
                Assert.False(port.GetParam("S=0", out f));
                // A reply containing a TAB comes back whole as text but is not a number for float
                // or int.
                Assert.True(port.GetParam("?SV", out text));
                Assert.Equal("LASER\t1.08", text);
                Assert.False(port.GetParam("?SV", out f));
                Assert.False(port.GetParam("?SV", out i));
                port.Close();
            }
        }

        [Fact]
        public void CloseRestoresEchoAndPromptAndASilentLaserRaisesDisconnection()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("laser"))
            {
                LaserSerialPort port = Open(laser);
                string echo;
                // While connected, the laser's echo is off.
                Assert.True(port.GetParam("?E", out echo));
                Assert.Equal("0", echo);
                port.Close();
                Assert.False(port.Connected);
                // After Close, the raw queries show prompt and echo back on.
                Assert.Equal("?PROMPT 1\r\nLASER>", RawLaser.Ask(laser.PortName, "?PROMPT"));
                Assert.StartsWith("?E 1", RawLaser.Ask(laser.PortName, "?E"));

                port.Open();
                int disconnections = 0;
                port.DisconnectionEvent += (sender, args) => disconnections++;
                laser.StopDevice();
                float power;
                Assert.False(port.GetParam("?P", out power));
                // The test requires only at least one event; the failed query may raise it more
                // than once.
                Assert.True(disconnections > 0);
                Assert.False(port.Connected);
                port.Close();
            }
        }

        [Fact]
        public void MutexIsHeldUntilReleased()
        {
            // The mutex is tried on a port that is never opened.
            LaserSerialPort port = new LaserSerialPort("/dev/null");
            CheckMutex(port.GetMutex, port.ReleaseMutex);
        }
    }
}
