/*
 * The tests run EtherPort against a virtual Ethernet laser started as its own process by
 * StandInProcess. The constructor blocks until the child prints its listening line, and Dispose
 * kills the child and waits for it to exit. The tests cover the prompt read on Open, plain and
 * packetized exchanges, replies with a stale sequence number, silence, and a command that throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommsLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A stand-in program run as its own process (mono Stubs.exe ARGUMENTS), ready once it has
    /// printed the line that names the port it listens on.
    /// </summary>
    public sealed class StandInProcess : IDisposable
    {
        private readonly Process process;

        public StandInProcess(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stubs.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // LD_PRELOAD is removed only from the child's environment, so libraries preloaded into
            // the test run are not loaded into the child.
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            process = Process.Start(info);
            string line = process.StandardOutput.ReadLine();
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            // The child is killed only while it still runs, but WaitForExit always runs, so the
            // process has ended before the next test starts.
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
        }
    }

    public class EtherPortTests
    {
        private static EtherPort Open(StandInProcess laser)
        {
            EtherPort port = new EtherPort { IPAddress = "127.0.0.1", Port = laser.Port };
            port.Open();
            return port;
        }

        [Fact]
        public void OpenReadsThePromptThenCommandsAndQueriesGoThroughPlainAndPacketized()
        {
            using (StandInProcess laser = new StandInProcess("ether 0"))
            {
                EtherPort port = Open(laser);
                Assert.True(port.Connected && port.IsOpen);
                Assert.Equal("LASER>", port.PromptText);

                string reply;
                Assert.True(port.Transaction("?P", out reply));
                // With the prompt on, a plain reply carries the value, CRLF and "LASER> ".
                // PROMPT=0 turns the prompt off before the numeric reads.
                Assert.Equal("1.25\r\nLASER> ", reply);
                Assert.True(port.SendCommand("PROMPT=0"));
                Assert.True(port.SendCommand("P=2.5"));
                float power;
                Assert.True(port.GetParam("?P", out power));
                Assert.Equal(2.5f, power);
                int wavelength;
                Assert.True(port.GetParam("?WV", out wavelength));
                Assert.Equal(800, wavelength);
                // An unknown command is a successful text reply holding the error line, but it
                // fails both numeric overloads.
                Assert.True(port.GetParam("?XYZ", out reply));
                Assert.Equal("COMMAND NOT RECOGNISED\r\n", reply);
                Assert.False(port.GetParam("?XYZ", out wavelength));
                Assert.False(port.GetParam("?XYZ", out power));

                port.Packetized = true;
                Assert.True(port.SendCommand("WV=1030"));
                Assert.True(port.GetParam("?WV", out reply));
                Assert.Equal("1030\r\n", reply);

                // The spot position comes back in a SystemInfo packet: x and y in its first two bytes.
                Assert.True(port.SendCommand("SPOT=12,34"));
                Assert.True(port.Transaction("?SPOT", out reply));
                // 12 is 0x0C and 34 is 0x22.
                Assert.Equal("\x0c\x22", reply);

                port.Close();
                // After Close, both Transaction and GetParam fail without reopening.
                Assert.False(port.Connected || port.IsOpen);
                Assert.False(port.Transaction("?P", out reply));
                Assert.False(port.GetParam("?WV", out wavelength));
            }
        }

        [Fact]
        public void OpenKeepsAPromptThatEndsTheReply()
        {
            using (StandInProcess laser = new StandInProcess("ether 0 --prompt LASER>"))
            {
                EtherPort port = Open(laser);
                Assert.True(port.IsOpen);
                Assert.Equal("LASER>", port.PromptText);
                port.Close();
            }
        }

        [Fact]
        public void AReplyWithAStaleSequenceNumberOrNoReplyFails()
        {
            // Command 1 is Open's prompt query; the reply to command 2 carries number 1, and from
            // command 4 on the laser is silent.
            using (StandInProcess laser = new StandInProcess("ether 0 --stale 2 --silent 4"))
            {
                EtherPort port = Open(laser);
                Assert.Equal("LASER>", port.PromptText);
                string reply;
                // The reply carrying the stale number is rejected with an empty reply, and the
                // next query is matched again.
                Assert.False(port.GetParam("?P", out reply));
                Assert.Equal("", reply);
                Assert.True(port.GetParam("?P", out reply));
                Assert.StartsWith("1.25", reply);

                Stopwatch wait = Stopwatch.StartNew();
                Assert.False(port.Transaction("?P", out reply));
                // The 4900–7000 ms window allows a timeout of about 5 s plus scheduling slack
                // before Transaction gives up on the silent laser.
                Assert.InRange(wait.ElapsedMilliseconds, 4900, 7000);
                Assert.Equal("", reply);
                port.Close();
            }
        }

        [Fact]
        public void ACommandWithACharacterAbove255ThrowsAndLeavesTheMutexFree()
        {
            using (StandInProcess laser = new StandInProcess("ether 0"))
            {
                EtherPort port = Open(laser);
                string reply;
                // λ is U+03BB (955), above 255, and it throws out of Transaction. The query on
                // another thread then shows the mutex was released: had it stayed held, Join would
                // time out after 15 s.
                Assert.Throws<OverflowException>(() => port.Transaction("WV=\u03bb", out reply));
                bool other = false;
                Thread query = new Thread(() => { string otherReply; other = port.Transaction("?P", out otherReply); }) { IsBackground = true };
                query.Start();
                Assert.True(query.Join(15000));
                Assert.True(other);
                port.Close();
            }
        }
    }
}
