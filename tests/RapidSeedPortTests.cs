/*
 * Binds the shared EtxPortTests suite to RapidSeedPort. It supplies the virtual laser's model, the
 * sibling suite's model, the expected prompt and version text, and adapters that pass the
 * bootloader switches, the disconnection event and the parameter table through to the port.
 * GetTable converts the port's own ParamLineSplit rows into the suite's Row type. One extra test
 * checks how a retried transaction builds its reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    public class RapidSeedPortTests : EtxPortTests<RapidSeedPort>
    {
        protected override string Model { get { return "rapidseed"; } }
        /// <summary>
        /// The sibling suite uses these two model names the other way round.
        /// </summary>
        protected override string OtherModel { get { return "talisker"; } }
        protected override string Prompt { get { return "SEED>"; } }
        protected override string Version { get { return "SEED FW 1.8.0 STANDBY"; } }

        protected override RapidSeedPort Create(string portName)
        {
            return new RapidSeedPort(portName);
        }

        protected override bool SwitchBootLoader(RapidSeedPort port, bool on)
        {
            return port.SwitchBootLoader(on);
        }

        protected override bool SwitchSeedBootLoader(RapidSeedPort port, bool on)
        {
            return port.SwitchSeedBootLoader(on);
        }

        protected override void OnDisconnection(RapidSeedPort port, Action handler)
        {
            // The adapter drops the event's sender and arguments, so the shared suite sees only a
            // plain Action.
            port.DisconnectionEvent += (sender, args) => handler();
        }

        protected override bool GetTable(RapidSeedPort port, out Dictionary<string, Row> table)
        {
            Dictionary<string, RapidSeedPort.ParamLineSplit> rows;
            bool ok = port.GetParam(EtxLaser.TableQuery, out rows);
            // ActualValue becomes Row.Value. ReadOnly, Range and Description are copied unchanged.
            table = rows.ToDictionary(r => r.Key, r => new Row { ReadOnly = r.Value.ReadOnly, Range = r.Value.Range, Value = r.Value.ActualValue, Description = r.Value.Description });
            return ok;
        }

        [Fact]
        public void ARetryReturnsOnlyItsOwnReply()
        {
            // No port name is given, so the virtual laser chooses one and the port is opened on
            // laser.PortName.
            using (VirtualSerialLaser laser = new VirtualSerialLaser(Model))
            {
                RapidSeedPort port = Create(laser.PortName);
                port.Open();
                string text = null;
                // Part of a reply to the first try, then nothing until it times out, then the
                // whole reply to the retry.
                MacallanPortTests.AnswerInTurn(laser, () => port.RawTransaction("?P", out text), "?P\t1.", "?P\t1.25\x03\r\nSEED>");
                // The result keeps the echoed "?P" and drops the ETX, CRLF and prompt. The stale
                // "1." fragment from the first try is not put in front of it.
                Assert.Equal("?P\t1.25", text);
            }
        }
    }
}
