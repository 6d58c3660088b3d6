/*
 * Binds the shared EtxPortTests suite to TaliskerCompactPort, in the same way as the rapidseed
 * binding. It supplies the model, the sibling model, the prompt and version text the virtual laser
 * uses, and adapters for the bootloader switches, the disconnection event and the parameter table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommsLibrary;
using Stubs;

namespace Tests
{
    public class TaliskerCompactPortTests : EtxPortTests<TaliskerCompactPort>
    {
        protected override string Model { get { return "talisker"; } }
        protected override string OtherModel { get { return "rapidseed"; } }
        /// <summary>
        /// The expected prompt and version text use RAPIDNX, not the model name passed to the
        /// virtual laser.
        /// </summary>
        protected override string Prompt { get { return "RAPIDNX>"; } }
        protected override string Version { get { return "RAPIDNX FW 2.6.2 STANDBY"; } }

        protected override TaliskerCompactPort Create(string portName)
        {
            return new TaliskerCompactPort(portName);
        }

        protected override bool SwitchBootLoader(TaliskerCompactPort port, bool on)
        {
            return port.SwitchBootLoader(on);
        }

        protected override bool SwitchSeedBootLoader(TaliskerCompactPort port, bool on)
        {
            return port.SwitchSeedBootLoader(on);
        }

        protected override void OnDisconnection(TaliskerCompactPort port, Action handler)
        {
            // The event's sender and arguments are dropped, so the shared suite gets a plain
            // Action.
            port.DisconnectionEvent += (sender, args) => handler();
        }

        protected override bool GetTable(TaliskerCompactPort port, out Dictionary<string, Row> table)
        {
            Dictionary<string, TaliskerCompactPort.ParamLineSplit> rows;
            bool ok = port.GetParam(EtxLaser.TableQuery, out rows);
            // Each ParamLineSplit row becomes a Row, with ActualValue as Value and the other
            // fields copied unchanged.
            table = rows.ToDictionary(r => r.Key, r => new Row { ReadOnly = r.Value.ReadOnly, Range = r.Value.Range, Value = r.Value.ActualValue, Description = r.Value.Description });
            return ok;
        }
    }
}
