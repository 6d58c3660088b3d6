/*
 * Runs the FidelityPort driver against a virtual laser started as fidelity. It covers connection
 * by prompt, queries and settings, the parse rules for zero and empty replies, a retry after a
 * partial reply, the parameter table, both boot loaders, restoring the laser on Close,
 * disconnection and the mutex. Unlike the generic ETX tests, it calls the driver's own members
 * directly, including its raw serial reads. RawLaser, declared here and also used by the other
 * serial test classes, checks the laser with a plain SerialPort after the driver has closed, so
 * what Close left behind is seen without the driver's help.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    public class FidelityPortTests
    {
        /// <summary>
        /// Asserting Connected here makes every test that opens fail early if the laser is not
        /// found.
        /// </summary>
        private static FidelityPort Open(VirtualSerialLaser laser)
        {
            FidelityPort port = new FidelityPort(laser.PortName);
            port.Open();
            Assert.True(port.Connected);
            return port;
        }

        [Fact]
        public void OpenFindsTheLaserByItsPromptAndAWrongPromptLeavesThePortClosed()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                Assert.True(port.IsOpen);
                Assert.Equal("FIDELITY>", port.PromptText);
                port.Close();

                // Restarting as talisker keeps the port name but changes the prompt, which
                // FidelityPort must refuse.
                laser.StartDevice("talisker");
                port.Open();
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
                // Each failed try moves the port on to the next rate of the table.
                Assert.Equal(38400, port.BaudRate);
            }
        }

        [Fact]
        public void QueriesReadTheLaserAndSettingsChangeIt()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                string text;
                int hours;
                float power;
                Assert.True(port.GetParam("?SYS:SV", out text));
                // The whole version reply, spaces included, comes back as the string value.
                Assert.Equal("FIDELITY FW 3.1.4 STANDBY", text);
                // Measured values come later than 200 ms.
                Assert.True(port.GetParam("?HOURS", out hours));
                Assert.Equal(1234, hours);
                Assert.True(port.GetParam("?T", out power));
                Assert.Equal(22.4f, power);

                // Unlike the ETX tests, no pause comes between this setting and the query that
                // reads it back.
                Assert.True(port.SendCommand("P=5"));
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(5f, power);
                Assert.True(port.Transaction("P=50", out text));
                Assert.Equal("RANGE ERROR", text);
                // Input is emptied first so the raw reads that follow see only the reply to
                // ?HOURS. ReadByte gives the first digit of 1234 and ReadLine the rest of the
                // line, so neither returns the echoed query in front of the value.
                port.ReadExisting();
                port.WriteLine("?HOURS");
                Assert.Equal('1', port.ReadByte());
                Assert.Equal("234", port.ReadLine());
                port.Close();
            }
        }

        [Fact]
        public void ZeroEmptyAndTabRepliesFollowTheParseRules()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                int fault;
                float power;
                // Zero parses as a valid number for int and float alike.
                Assert.True(port.GetParam("?FAULT", out fault));
                Assert.Equal(0, fault);
                Assert.True(port.GetParam("?FAULT", out power));
                Assert.Equal(0f, power);
                // With echo on a setting is acknowledged by its echo, a TAB and no value.
                Assert.False(port.GetParam("OS:ECHO=1", out fault));
                // The next query still reads the starting power, so the refused parse leaves the
                // port in step with the laser.
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(1.25f, power);
                port.Close();
            }
        }

        [Fact]
        public void ARetryAfterAPartialReplyReturnsOnlyTheRetrysReply()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                // The test plays the laser: part of a reply, silence past the timeout, then the
                // whole reply to the retry.
                string reply = null;
                bool ok = false;
                // The result is 1.25 and not 1.1.25, so the partial text of the first try is
                // dropped before the retry's reply is read.
                MacallanPortTests.AnswerInTurn(laser, () => ok = port.GetParam("?P", out reply), "1.", "1.25\x03");
                Assert.True(ok);
                Assert.Equal("1.25", reply);
                // AnswerInTurn stopped the laser, so it is started again for Close to talk to.
                laser.StartDevice("fidelity");
                port.Close();
            }
        }

        [Fact]
        public void ParameterTableGivesNamesAccessRangesAndValues()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                Dictionary<string, FidelityPort.ParamLineSplit> table;
                port.SendCommand("WV=1040");
                // WV=1040 was sent just before, so ActualValue shows the current setting and not
                // the starting 800.
                Assert.True(port.GetParam(EtxLaser.TableQuery, out table));
                Assert.Equal(9, table.Count);
                Assert.Contains("P", table.Keys);
                Assert.Contains("B", table.Keys);
                Assert.False(table["WV"].ReadOnly);
                Assert.Equal("680-1080", table["WV"].Range);
                Assert.Equal("1040", table["WV"].ActualValue);
                Assert.True(table["HOURS"].ReadOnly);
                Assert.Equal("Operating hours", table["HOURS"].Description);
                port.Close();
            }
        }

        [Fact]
        public void BootLoaderSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                string version;
                // Switching on makes the boot loader answer the version query; switching off
                // brings back the full firmware version string.
                Assert.True(port.SwitchBootLoader(true));
                Assert.True(port.GetParam("?SYS:SV", out version));
                Assert.Equal("BOOTLOADER 1.02", version);
                Assert.True(port.SwitchBootLoader(false));
                Assert.True(port.GetParam("?SYS:SV", out version));
                Assert.Equal("FIDELITY FW 3.1.4 STANDBY", version);
                port.Close();
            }
        }

        [Fact]
        public void SeedBootLoaderNeedsServiceAccessAndSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                float power;
                // Access and password go through SendCommand here rather than Transaction, and the
                // switch succeeds afterwards either way.
                Assert.False(port.SwitchSeedBootLoader(true));
                port.SendCommand("SYS:ACCESS=SERVICE");
                port.SendCommand(EtxLaser.ServicePassword);
                Assert.True(port.SwitchSeedBootLoader(true));
                Assert.True(port.SwitchSeedBootLoader(false));
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(1.25f, power);
                port.Close();
            }
        }

        [Fact]
        public void CloseRestoresEchoAndPromptAndASilentLaserRaisesDisconnection()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("fidelity"))
            {
                FidelityPort port = Open(laser);
                // Closing right after opening must still leave echo and prompt on: the raw query
                // gets back its echo, a TAB, the value, the terminator byte, CRLF and the prompt.
                port.Close();
                Assert.False(port.IsOpen);
                Assert.Equal("?P\t1.25\x03\r\nFIDELITY>", RawLaser.Ask(laser.PortName, "?P"));

                port.Open();
                bool lost = false;
                port.DisconnectionEvent += (sender, args) => lost = true;
                // Stopping the laser leaves the next query unanswered, which must fire
                // DisconnectionEvent and clear Connected.
                laser.StopDevice();
                string reply;
                Assert.False(port.GetParam("?P", out reply));
                Assert.True(lost);
                Assert.False(port.Connected);
                port.Close();
            }
        }

        [Fact]
        public void MutexKeepsOtherThreadsOutUntilReleased()
        {
            // COM1 is never opened, so the mutex needs no connection. The other thread's GetMutex
            // returns false instead of blocking, or Join would hang.
            FidelityPort port = new FidelityPort("COM1");
            Assert.True(port.GetMutex());
            bool other = true;
            Thread thread = new Thread(() => other = port.GetMutex());
            thread.Start();
            thread.Join();
            Assert.False(other);
            port.ReleaseMutex();
            thread = new Thread(() => { other = port.GetMutex(); port.ReleaseMutex(); });
            thread.Start();
            thread.Join();
            Assert.True(other);
        }
    }

    /// <summary>A plain serial port: sends one line to the laser and returns what came back.</summary>
    internal static class RawLaser
    {
        /// <summary>
        /// Opens with SerialPort defaults, so the laser is reached at 9600. The first pause and the
        /// discard drop anything already waiting on the line; the second pause is the only wait for
        /// the reply, so only what arrives within those 200 ms is returned and anything later is
        /// lost.
        /// </summary>
        public static string Ask(string portName, string line)
        {
            using (SerialPort port = new SerialPort(portName))
            {
                port.Open();
                Thread.Sleep(200);
                port.DiscardInBuffer();
                port.Write(line + "\r\n");
                Thread.Sleep(200);
                return port.ReadExisting();
            }
        }
    }
}
