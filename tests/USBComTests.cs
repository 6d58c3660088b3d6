/*
 * Tests USBCom against a VirtualUsbLaser plugged in under one of two ids. The class is in the
 * VirtualUsb collection, so its tests run one at a time. The tests cover typed queries and
 * multi-packet replies, and the prompt exchange on 0x00C9 that accepts only a Chameleon prompt.
 * They also check that a query from another thread waits for Open, that a command too long for a
 * report throws without keeping the mutex, and when the idle heartbeat sends ?UPTIME. Queries
 * after an unplug must fail, and ParseMessages must raise the arrival and removal events.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    [Collection("VirtualUsb")]
    public class USBComTests
    {
        /// <summary>
        /// Commands is locked while counting so that entries added during the heartbeat test do not
        /// break the enumeration.
        /// </summary>
        private static int Uptimes(VirtualUsbLaser laser)
        {
            lock (laser.Commands)
            {
                return laser.Commands.Count(c => c == "?UPTIME");
            }
        }

        [Fact]
        public void OpenOnTheHidIdThenQueriesWithOneAndManyPacketReplies()
        {
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C8);
            USBCom usb = new USBCom();
            try
            {
                usb.Open();
                Assert.True(usb.Connected && usb.IsOpen);
                // Opening under 0x00C8 sends no commands at all.
                Assert.Empty(laser.Commands);

                float power;
                Assert.True(usb.GetParam("?P", out power));
                Assert.Equal(1.25f, power);
                Assert.True(usb.SendCommand("WAVELENGTH=920"));
                int wavelength;
                Assert.True(usb.GetParam("?WAVELENGTH", out wavelength));
                Assert.Equal(920, wavelength);
                string reply;
                Assert.True(usb.GetParam("?STATUS", out reply));
                Assert.Equal("OK", reply);
                // The "OK" reply cannot be read as int or float, so both calls return false and
                // the int is reset to 0.
                Assert.False(usb.GetParam("?STATUS", out wavelength));
                Assert.Equal(0, wavelength);
                Assert.False(usb.GetParam("?STATUS", out power));

                // 75 characters: a first packet of 62 and a last one.
                Assert.True(usb.Transaction("?HELP", out reply));
                Assert.Equal("PROMPT UPTIME HELP P L SHUTTER WAVELENGTH CURRENT TEMPERATURE FAULTS STATUS", reply);
                // The string form returns the raw reply text, with nothing parsed out of it.
                Assert.True(usb.GetParam("?P", out reply));
                Assert.Equal("1.25", reply);
            }
            finally
            {
                usb.Close();
                laser.Unplug();
            }
        }

        [Fact]
        public void OpenOnTheVirtualComIdAcceptsOnlyAChameleonPrompt()
        {
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C9);
            USBCom usb = new USBCom();
            try
            {
                usb.Open();
                Assert.True(usb.IsOpen);
                Assert.Equal("Chameleon>", usb.PromptText);
                // Opening under 0x00C9 sends PROMPT=1, an empty line, then PROMPT=0. This reads
                // the prompt text and leaves the prompt turned off.
                Assert.Equal(new[] { "PROMPT=1", "", "PROMPT=0" }, laser.Commands);
                Assert.False(laser.PromptOn);
            }
            finally
            {
                usb.Close();
                laser.Unplug();
            }

            // With GROUSE as its prompt the laser is refused. The same three commands are sent,
            // but PromptText stays empty and the port stays closed.
            laser = VirtualUsbLaser.Plug(0x00C9, "GROUSE");
            usb = new USBCom();
            try
            {
                usb.Open();
                Assert.False(usb.IsOpen);
                Assert.Equal("", usb.PromptText);
                Assert.Equal(new[] { "PROMPT=1", "", "PROMPT=0" }, laser.Commands);
            }
            finally
            {
                usb.Close();
                laser.Unplug();
            }
        }

        [Fact]
        public void AQueryFromAnotherThreadWhileOpenRunsWaitsForOpen()
        {
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C9);
            USBCom usb = new USBCom();
            bool other = false;
            Thread query = new Thread(() => { string reply; other = usb.Transaction("?P", out reply); }) { IsBackground = true };
            // Raised inside Open, after the device is found and before its prompt commands.
            usb.SpecifiedDeviceArrived += (s, e) =>
            {
                query.Start();
                // Open is held in this handler for up to 2 s, until the query thread is blocked,
                // so the query has started before the prompt commands go out.
                SpinWait.SpinUntil(() => (query.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0, 2000);
            };
            Thread open = new Thread(usb.Open) { IsBackground = true };
            try
            {
                open.Start();
                Assert.True(open.Join(15000));
                Assert.True(query.Join(15000));
                Assert.True(usb.IsOpen && other);
                // "?P" comes after the three prompt commands. This shows that the other thread's
                // query waited until Open had finished.
                Assert.Equal(new[] { "PROMPT=1", "", "PROMPT=0", "?P" }, laser.Commands);
                usb.Close();
            }
            finally
            {
                laser.Unplug();
            }
        }

        [Fact]
        public void ACommandTooLongForAReportThrowsAndLeavesTheMutexFree()
        {
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C8);
            USBCom usb = new USBCom();
            try
            {
                usb.Open();
                string reply;
                // A 62-character command is too long for a report and throws. The query from
                // another thread then succeeds, which shows the throw did not keep the mutex.
                Assert.Throws<IndexOutOfRangeException>(() => usb.Transaction(new string('A', 62), out reply));
                bool other = false;
                Thread query = new Thread(() => { string otherReply; other = usb.Transaction("?P", out otherReply); }) { IsBackground = true };
                query.Start();
                Assert.True(query.Join(15000));
                Assert.True(other);
                usb.Close();
            }
            finally
            {
                laser.Unplug();
            }
        }

        [Fact]
        public void HeartbeatAsksUptimeOnlyAfterASecondWithoutQueriesAndStopsOnClose()
        {
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C8);
            USBCom usb = new USBCom();
            try
            {
                usb.Open();
                Stopwatch clock = Stopwatch.StartNew();
                string reply;
                // Querying every 200 ms for 1.3 s never leaves a full idle second, so no ?UPTIME
                // is sent.
                while (clock.ElapsedMilliseconds < 1300)
                {
                    Assert.True(usb.Transaction("?P", out reply));
                    Thread.Sleep(200);
                }
                Assert.Equal(0, Uptimes(laser));

                // The test sleeps until 3.3 s after the last start of the clock. By then exactly
                // one ?UPTIME has been sent.
                Thread.Sleep(3300 - (int)clock.ElapsedMilliseconds);
                Assert.Equal(1, Uptimes(laser));

                usb.Close();
                // Once the port is closed, another 1.2 s passes without a new ?UPTIME.
                Thread.Sleep(1200);
                Assert.Equal(1, Uptimes(laser));
            }
            finally
            {
                usb.Close();
                laser.Unplug();
            }
        }

        [Fact]
        public void ALaserUnpluggedBeforeItsRemovalMessageFailsQueriesWithoutHoldingTheMutex()
        {
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C8);
            USBCom usb = new USBCom();
            try
            {
                usb.Open();
                string reply;
                Assert.True(usb.Transaction("?UPTIME", out reply));
                // The laser is removed without any removal message. Queries from this thread and
                // from another must both fail, and the other thread must finish within 30 s, so
                // neither query is left waiting on the mutex.
                laser.Unplug();
                bool other = true;
                Thread thread = new Thread(() => { string otherReply; other = usb.Transaction("?P", out otherReply); });
                thread.IsBackground = true;
                thread.Start();
                Assert.False(usb.Transaction("?P", out reply));
                Assert.True(thread.Join(30000));
                Assert.False(other);
            }
            finally
            {
                // The removal message is passed in here so USBCom updates its state before Close.
                Message removal = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8004), IntPtr.Zero);
                usb.ParseMessages(ref removal);
                usb.Close();
            }
        }

        [Fact]
        public void ParseMessagesReportsTheLaserArrivingAndLeaving()
        {
            USBCom usb = new USBCom();
            string events = "";
            usb.DeviceArrived += (s, e) => events += "arrived ";
            usb.SpecifiedDeviceArrived += (s, e) => events += "specified-arrived ";
            usb.DeviceRemoved += (s, e) => events += "removed ";
            usb.SpecifiedDeviceRemoved += (s, e) => events += "specified-removed ";
            // The handle is registered and Open is called while nothing is plugged in, so the port
            // is neither connected nor open.
            usb.RegisterHandle(IntPtr.Zero);
            usb.Open();
            Assert.False(usb.Connected || usb.IsOpen);

            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C9);
            Message arrival = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8000), IntPtr.Zero);
            // The arrival message raises DeviceArrived and then SpecifiedDeviceArrived, and the
            // port becomes connected.
            usb.ParseMessages(ref arrival);
            Assert.True(usb.Connected);
            Assert.Equal("arrived specified-arrived ", events);

            laser.Unplug();
            Message removal = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8004), IntPtr.Zero);
            // The removal message, after the unplug, raises DeviceRemoved and then
            // SpecifiedDeviceRemoved, and clears Connected.
            usb.ParseMessages(ref removal);
            Assert.False(usb.Connected);
            Assert.Equal("arrived specified-arrived removed specified-removed ", events);
            usb.Close();
            Assert.False(usb.IsOpen);
        }
    }
}
