/*
 * Shared xUnit checks for the ETX-dialect drivers, written once against abstract members that each
 * concrete test class fills in. Those members supply the model names the virtual laser is started
 * as, the expected prompt and firmware version, a factory for the port, and adapters for the boot
 * loader switches, the disconnection hookup and the parameter table. Every test except the mutex
 * one starts a VirtualSerialLaser, connects through the private Open helper, drives the port and
 * then closes it inside the laser's using block, so the laser outlives the port. The expected
 * replies, such as 1234 hours, power 1.25 and wavelength 800, are the virtual laser's starting
 * state, so each test relies on a freshly started laser.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs of the two drivers of the ETX dialect that leave echo and prompt on
    /// (RapidSeedPort, TaliskerCompactPort), run against their virtual lasers.
    /// </summary>
    public abstract class EtxPortTests<TPort> where TPort : Device, ISerial
    {
        /// <summary>
        /// One line of the parameter table in a driver-neutral shape, so that one table test can
        /// check drivers whose own row types differ; GetTable fills a dictionary of these keyed by
        /// parameter name.
        /// </summary>
        public class Row
        {
            public bool ReadOnly;
            public string Range;
            public string Value;
            public string Description;
        }

        /// <summary>
        /// Model starts the laser this driver is meant for; OtherModel starts one that Open must
        /// refuse.
        /// </summary>
        protected abstract string Model { get; }
        protected abstract string OtherModel { get; }
        protected abstract string Prompt { get; }
        protected abstract string Version { get; }
        /// <summary>
        /// Create must return a port that is not yet open, because the tests open it through Open
        /// or, in the mutex test, never open it at all.
        /// </summary>
        protected abstract TPort Create(string portName);
        protected abstract bool SwitchBootLoader(TPort port, bool on);
        protected abstract bool SwitchSeedBootLoader(TPort port, bool on);
        protected abstract void OnDisconnection(TPort port, Action handler);
        protected abstract bool GetTable(TPort port, out Dictionary<string, Row> table);

        /// <summary>
        /// Every connecting test goes through here, so a driver that cannot find the laser fails at
        /// this assertion rather than at a later query.
        /// </summary>
        private TPort Open(VirtualSerialLaser laser)
        {
            TPort port = Create(laser.PortName);
            port.Open();
            Assert.True(port.Connected);
            return port;
        }

        [Fact]
        public void OpenFindsTheLaserByItsPromptAndAWrongPromptLeavesThePortClosed()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                Assert.True(port.IsOpen);
                Assert.Equal(Prompt, port.PromptText);
                port.Close();

                // Restarting the laser as OtherModel keeps the same port name, so reopening the
                // same port object shows that the prompt mismatch is refused and the port is left
                // closed, not half open.
                laser.StartDevice(OtherModel);
                port.Open();
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void QueriesReadTheLaserAndSettingsChangeIt()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                string text;
                int hours;
                float power;
                Assert.True(port.GetParam("?SYS:SV", out text));
                Assert.Equal(Version, text);
                Assert.True(port.GetParam("?HOURS", out hours));
                Assert.Equal(1234, hours);
                Assert.True(port.GetParam("?T", out power));
                Assert.Equal(22.4f, power);

                Assert.True(port.SendCommand("P=5"));
                // The acknowledgement of P=5 comes back unread.
                Thread.Sleep(100);
                // Reading back 5 shows the setting reached the laser even though its
                // acknowledgement was not read.
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(5f, power);
                // An out-of-range value still completes the transaction: Transaction reports that
                // a reply came, and the reply text is the laser's RANGE ERROR.
                Assert.True(port.Transaction("P=50", out text));
                Assert.Equal("RANGE ERROR", text);
                port.Close();
            }
        }

        [Fact]
        public void ZeroAndEmptyRepliesFollowTheParseRules()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                int value;
                float power;
                // A reply of 0 must parse as a valid number for both int and float, so a zero
                // value is not mistaken for a failed read.
                Assert.True(port.GetParam("?FAULT", out value));
                Assert.Equal(0, value);
                Assert.True(port.GetParam("?FAULT", out power));
                Assert.Equal(0f, power);
                // A setting is acknowledged by its echo, a TAB and no value.
                Assert.False(port.GetParam("WV=1040", out value));
                // Reading 1040 back shows the setting was applied although GetParam returned false
                // for it.
                Assert.True(port.GetParam("?WV", out value));
                Assert.Equal(1040, value);
                port.Close();
            }
        }

        [Fact]
        public void ParameterTableGivesNamesAccessRangesAndValues()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                Dictionary<string, Row> table;
                // Nine rows, with WV at the laser's starting 800 because this test sends no WV
                // setting before reading the table.
                Assert.True(GetTable(port, out table));
                Assert.Equal(9, table.Count);
                Assert.Contains("P", table.Keys);
                Assert.Contains("B", table.Keys);
                Assert.False(table["WV"].ReadOnly);
                Assert.Equal("680-1080", table["WV"].Range);
                Assert.Equal("800", table["WV"].Value);
                Assert.True(table["HOURS"].ReadOnly);
                Assert.Equal("Operating hours", table["HOURS"].Description);
                port.Close();
            }
        }

        [Fact]
        public void BootLoaderSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                string version;
                // While the boot loader is on it answers the version query itself, so the version
                // string tells which firmware is running.
                Assert.True(SwitchBootLoader(port, true));
                Assert.True(port.GetParam("?SYS:SV", out version));
                Assert.Equal("BOOTLOADER 1.02", version);
                Assert.True(SwitchBootLoader(port, false));
                Assert.True(port.GetParam("?SYS:SV", out version));
                Assert.Equal(Version, version);
                port.Close();
            }
        }

        [Fact]
        public void SeedBootLoaderNeedsServiceAccessAndSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                string reply;
                float power;
                // Without service access the switch fails; the access request and the password are
                // sent as plain transactions whose replies are ignored.
                Assert.False(SwitchSeedBootLoader(port, true));
                port.Transaction("SYS:ACCESS=SERVICE", out reply);
                port.Transaction(EtxLaser.ServicePassword, out reply);
                Assert.True(SwitchSeedBootLoader(port, true));
                Assert.True(SwitchSeedBootLoader(port, false));
                // After the round trip the ordinary firmware answers again with the laser's
                // starting power.
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(1.25f, power);
                port.Close();
            }
        }

        [Fact]
        public void CloseRestoresEchoPromptAndRateAndASilentLaserRaisesDisconnection()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                TPort port = Open(laser);
                // Turning prompt and echo off and moving both ends to 19200 gives Close three
                // settings to undo.
                port.SendCommand("SYS:PROMPT=0");
                port.SendCommand("SYS:ECHO=0");
                port.SendCommand("B=19200");
                port.BaudRate = 19200;
                port.Close();
                Assert.False(port.IsOpen);
                Assert.Equal(9600, port.BaudRate);
                // RawLaser talks at SerialPort's default 9600, so this reply shows the laser is
                // back at 9600, echoes the query again and ends with the prompt again.
                Assert.Equal("?B\t9600\x03\r\n" + Prompt, RawLaser.Ask(laser.PortName, "?B"));

                port.Open();
                bool lost = false;
                OnDisconnection(port, () => lost = true);
                // Stopping the laser leaves the next query unanswered; that failed query must both
                // call the handler and clear Connected.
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
            // The port is never opened, so the mutex works on the port object alone. The other
            // thread's GetMutex returns false instead of waiting for the release, or Join would
            // never return.
            TPort port = Create("COM1");
            Assert.True(port.GetMutex());
            bool other = true;
            Thread thread = new Thread(() => other = port.GetMutex());
            thread.Start();
            thread.Join();
            Assert.False(other);
            port.ReleaseMutex();
            // Once released, another thread gets the mutex and releases it on that same thread.
            thread = new Thread(() => { other = port.GetMutex(); port.ReleaseMutex(); });
            thread.Start();
            thread.Join();
            Assert.True(other);
        }
    }
}
