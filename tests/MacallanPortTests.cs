/*
 * Tests MacallanPort against a virtual laser started as macallan, which answers with the
 * CHAMELEON> prompt. It covers queries through transactions and write-only commands, the parse
 * rules, waiting for tuning, the parameter table, the boot loaders, disconnection messages, a
 * retry and the mutex. AnswerInTurn, also used by the Fidelity tests, takes the laser's place on
 * the line so a test can script exact, partial or late replies. Unlike the other drivers, losing
 * the laser also closes the port, as the disconnection test shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using CommsLibrary;
using Xunit;

namespace Tests
{
    public class MacallanPortTests
    {
        /// <summary>
        /// Leaves Connected to the tests, which check it only where connection is the point.
        /// </summary>
        private static MacallanPort Open(VirtualSerialLaser laser)
        {
            MacallanPort port = new MacallanPort(laser.PortName);
            port.Open();
            return port;
        }

        [Fact]
        public void OpenFindsTheChameleonPrompt()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                Assert.True(port.Connected);
                Assert.True(port.IsOpen);
                Assert.Equal("CHAMELEON>", port.PromptText);
                port.Close();
            }
        }

        [Fact]
        public void QueriesGoThroughRawTransactionAndCommandsAreOnlyWritten()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                string text;
                Assert.True(port.GetParam("?P", out text));
                Assert.Equal("1.25", text);
                // SendCommand only writes, so the pause lets the laser act on WV=920 before the
                // next query reads it.
                Assert.True(port.SendCommand("WV=920"));
                Thread.Sleep(100);
                int wavelength;
                Assert.True(port.GetParam("?WV", out wavelength));
                Assert.Equal(920, wavelength);
                // The string form of GetParam accepts a setting's empty reply and returns true,
                // while the numeric forms refuse empty replies.
                Assert.True(port.GetParam("P=2.5", out text));
                Assert.Equal("", text);
                float power;
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(2.5f, power);
                // Transaction returns the value alone, without echo or terminator.
                Assert.True(port.Transaction("?P", out text));
                Assert.Equal("2.5", text);
                port.Close();
            }
        }

        [Fact]
        public void ZeroIsANumberButEmptyAndTabSeparatedRepliesAreNot()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                int i;
                float f;
                string text;
                Assert.True(port.GetParam("?FAULT", out i));
                Assert.Equal(0, i);
                Assert.True(port.GetParam("?FAULT", out f));
                Assert.Equal(0f, f);
                // Empty replies to settings fail the numeric parse; a reply containing a TAB is
                // valid text but not a float.
                Assert.False(port.GetParam("S=1", out i));
                Assert.False(port.GetParam("S=0", out f));
                Assert.True(port.GetParam("?SV", out text));
                Assert.Equal("CHAMELEON\t1.08", text);
                Assert.False(port.GetParam("?SV", out f));
                port.Close();
            }
        }

        [Fact]
        public void AQueryWaitsForTheLaserToFinishTuning()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                string text;
                int progress;
                Assert.True(port.GetParam("WV=1000", out text));
                // The progress query sent right after the wavelength change reads 100, so it
                // waited for tuning to finish.
                Assert.True(port.GetParam("&TUNP?", out progress));
                Assert.Equal(100, progress);
                port.Close();
            }
        }

        [Fact]
        public void ParameterTableHoldsValuesRangesAndReadOnlyMarks()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                string text;
                Assert.True(port.GetParam("WV=950", out text));
                Dictionary<string, MacallanPort.ParamLineSplit> table;
                // The heading line is not a key, the value reflects the WV=950 just set, and a
                // read-only parameter carries READ ONLY in its range instead of a separate flag.
                Assert.True(port.GetParam("?PARAMS", out table));
                Assert.False(table.ContainsKey("PARAMETERS"));
                Assert.Equal("950", table["WV"].ActualValue);
                Assert.Equal("680-1080", table["WV"].Range);
                Assert.Equal("Wavelength (nm)", table["WV"].Description);
                Assert.Equal("READ ONLY", table["HOURS"].Range);
                port.Close();
            }
        }

        [Fact]
        public void BootLoaderSwitchesOnAndOffAndALaserLeftInItKeepsOpenFromConnecting()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                Assert.True(port.SwitchBootLoader(true));
                port.Close();

                // The BTL> prompt is not the laser's, but the port stays open to switch it back.
                port.Open();
                Assert.False(port.Connected);
                // Switching back from the boot loader reads the laser's own prompt again, and a
                // second Open then connects; switching off while already in normal firmware still
                // succeeds.
                Assert.True(port.SwitchBootLoader(false));
                Assert.Equal("CHAMELEON>", port.PromptText);
                port.Open();
                Assert.True(port.Connected);
                Assert.True(port.SwitchBootLoader(false));
                port.Close();
            }
        }

        [Fact]
        public void SeedBootLoaderSwitchesOnAndOff()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                // After both switches, the normal firmware answers ?SV with its name and version.
                Assert.True(port.SwitchSeedBootLoader(true));
                Assert.True(port.SwitchSeedBootLoader(false));
                string text;
                Assert.True(port.GetParam("?SV", out text));
                Assert.Equal("CHAMELEON\t1.08", text);
                port.Close();
            }
        }

        [Fact]
        public void CloseRestoresEchoAndPromptAndASilentLaserRaisesDisconnection()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                List<string> messages = new List<string>();
                // Close raises DisconnectionEvent too, with the message Port closed, and the raw
                // query afterwards shows the prompt back on.
                port.DisconnectionEvent += (sender, args) => messages.Add(args.DisconnectionMessage);
                port.Close();
                Assert.Equal(new[] { "Port closed" }, messages);
                Assert.Equal("?PROMPT\t1\x03\r\nCHAMELEON>", RawLaser.Ask(laser.PortName, "?PROMPT"));

                port.Open();
                // The failed query after the laser stops raises the second event and also closes
                // the port, so the test calls no Close.
                laser.StopDevice();
                float power;
                Assert.False(port.GetParam("?P", out power));
                Assert.Equal(2, messages.Count);
                Assert.False(port.Connected);
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void ARetryReturnsOnlyItsOwnReply()
        {
            using (VirtualSerialLaser laser = new VirtualSerialLaser("macallan"))
            {
                MacallanPort port = Open(laser);
                string text = null;
                // The first line of a reply to the first try, then nothing until it times out,
                // then the whole reply to the retry.
                AnswerInTurn(laser, () => port.GetParam("?P", out text), "?P\r\n", "?P\t1.25\x03\r\n");
                // The text holds only the retry's value.
                Assert.Equal("1.25", text);
            }
        }

        /// <summary>
        /// Runs the query while the test answers in the laser's place: one reply to each line the
        /// query sends.
        /// </summary>
        internal static void AnswerInTurn(VirtualSerialLaser laser, Action query, params string[] replies)
        {
            // The laser is stopped so that only the test's replies reach the driver.
            laser.StopDevice();
            // The device end lies in the same directory as the laser's port name. Its 30 s read
            // timeout bounds each wait for a line, and ReadLine throws TimeoutException if the
            // query sends fewer lines than there are replies.
            using (SerialPort device = new SerialPort(Path.Combine(Path.GetDirectoryName(laser.PortName), "device")) { ReadTimeout = 30000 })
            {
                device.Open();
                // Lines the stopped laser left unread, such as the last command of Open, are no query.
                Thread.Sleep(100);
                device.DiscardInBuffer();
                // The query runs on its own thread because this thread writes the replies in step
                // with it.
                Thread thread = new Thread(() => query());
                thread.Start();
                foreach (string reply in replies)
                {
                    // Each reply is written only after a line from the query has arrived, so
                    // exactly one reply goes to each sent line, in order.
                    device.ReadLine();
                    device.Write(reply);
                }
                // Join waits for the query to end, including any driver timeout between replies.
                thread.Join();
            }
        }

        [Fact]
        public void MutexIsHeldUntilReleased()
        {
            MacallanPort port = new MacallanPort("/dev/null");
            // The same mutex check as for LaserSerialPort, on a port that is never opened.
            LaserSerialPortTests.CheckMutex(port.GetMutex, port.ReleaseMutex);
        }
    }
}
