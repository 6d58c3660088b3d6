using System.Collections.Generic;
using System.Threading;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    public class RapidSeedPortTests
    {
        private static RapidSeedPort Open(VirtualSerialLaser laser)
        {
            RapidSeedPort port = new RapidSeedPort(laser.PortName);
            port.Open();
            Assert.True(port.Connected);
            return port;
        }

        [Fact]
        public void OpenFindsTheLaserByItsPromptAndAWrongPromptLeavesThePortClosed()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                Assert.True(port.IsOpen);
                Assert.Equal("SEED>", port.PromptText);
                port.Close();

                laser.StartDevice("talisker");
                port.Open();
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void QueriesReadTheLaserAndSettingsChangeIt()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                string text;
                int hours;
                float power;
                Assert.True(port.GetParam("?SYS:SV", out text));
                Assert.Equal("SEED FW 1.8.0 STANDBY", text);
                Assert.True(port.GetParam("?HOURS", out hours));
                Assert.Equal(1234, hours);
                Assert.True(port.GetParam("?T", out power));
                Assert.Equal(22.4f, power);

                Assert.True(port.SendCommand("P=5"));
                // The acknowledgement of P=5 comes back unread.
                Thread.Sleep(100);
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(5f, power);
                Assert.True(port.Transaction("P=50", out text));
                Assert.Equal("RANGE ERROR", text);
                port.Close();
            }
        }

        [Fact]
        public void ZeroAndEmptyRepliesFollowTheParseRules()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                int value;
                float power;
                Assert.True(port.GetParam("?FAULT", out value));
                Assert.Equal(0, value);
                Assert.True(port.GetParam("?FAULT", out power));
                Assert.Equal(0f, power);
                // A setting is acknowledged by its echo, a TAB and no value.
                Assert.False(port.GetParam("WV=1040", out value));
                Assert.True(port.GetParam("?WV", out value));
                Assert.Equal(1040, value);
                port.Close();
            }
        }

        [Fact]
        public void ParameterTableGivesNamesAccessRangesAndValues()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                Dictionary<string, RapidSeedPort.ParamLineSplit> table;
                Assert.True(port.GetParam(EtxLaser.TableQuery, out table));
                Assert.Equal(9, table.Count);
                Assert.Contains("P", table.Keys);
                Assert.Contains("B", table.Keys);
                Assert.False(table["WV"].ReadOnly);
                Assert.Equal("680-1080", table["WV"].Range);
                Assert.Equal("800", table["WV"].ActualValue);
                Assert.True(table["HOURS"].ReadOnly);
                Assert.Equal("Operating hours", table["HOURS"].Description);
                port.Close();
            }
        }

        [Fact]
        public void BootLoaderSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                string version;
                Assert.True(port.SwitchBootLoader(true));
                Assert.True(port.GetParam("?SYS:SV", out version));
                Assert.Equal("BOOTLOADER 1.02", version);
                Assert.True(port.SwitchBootLoader(false));
                Assert.True(port.GetParam("?SYS:SV", out version));
                Assert.Equal("SEED FW 1.8.0 STANDBY", version);
                port.Close();
            }
        }

        [Fact]
        public void SeedBootLoaderNeedsServiceAccessAndSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                string reply;
                float power;
                Assert.False(port.SwitchSeedBootLoader(true));
                port.Transaction("SYS:ACCESS=SERVICE", out reply);
                port.Transaction(EtxLaser.ServicePassword, out reply);
                Assert.True(port.SwitchSeedBootLoader(true));
                Assert.True(port.SwitchSeedBootLoader(false));
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(1.25f, power);
                port.Close();
            }
        }

        [Fact]
        public void CloseRestoresEchoPromptAndRateAndASilentLaserRaisesDisconnection()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("rapidseed"))
            {
                RapidSeedPort port = Open(laser);
                port.SendCommand("SYS:PROMPT=0");
                port.SendCommand("SYS:ECHO=0");
                port.SendCommand("B=19200");
                port.BaudRate = 19200;
                port.Close();
                Assert.False(port.IsOpen);
                Assert.Equal(9600, port.BaudRate);
                Assert.Equal("?B\t9600\x03\r\nSEED>", RawLaser.Ask(laser.PortName, "?B"));

                port.Open();
                bool lost = false;
                port.DisconnectionEvent += (sender, args) => lost = true;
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
            RapidSeedPort port = new RapidSeedPort("COM1");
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
}
