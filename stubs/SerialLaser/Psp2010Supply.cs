// Stand-in for a PSP-2010 programmable power supply on a serial port that PSP2010Device drives
// (there is none on this machine), run by `mono Stubs.exe serial psp2010 PORT`. It keeps its
// voltage setpoint (SV 0-20 V), current limit (SI 0-10 A) and output switch (KOE on, KOD off),
// and feeds a 10 ohm load, in constant current mode once the load would draw more than the limit.
// `F` answers the status (F, output on, constant current, five fault flags: ten characters with
// CR LF), `V` the output volts (V05.00V), `A` the output amps (A0.500A). Settings get no answer.
using System;
using System.Globalization;

namespace Stubs
{
    public class Psp2010Supply : VirtualSerialDevice
    {
        private const double LoadOhms = 10;
        private double volts;
        private double ampsLimit = 1;
        private bool output;

        private bool ConstantCurrent
        {
            get { return output && volts / LoadOhms > ampsLimit; }
        }

        private double Amps
        {
            get { return output ? Math.Min(volts / LoadOhms, ampsLimit) : 0; }
        }

        protected override void OnLine(string line)
        {
            string command = line.Trim().ToUpperInvariant();
            double value = 0;
            bool number = command.Length > 2 && double.TryParse(command.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            switch (command.Length > 2 ? command.Substring(0, 2) : command)
            {
                case "F":
                    Write("F" + (output ? 1 : 0) + (ConstantCurrent ? 1 : 0) + "00000\r\n");
                    break;
                case "V":
                    Write(string.Format(CultureInfo.InvariantCulture, "V{0:00.00}V\r\n", Amps * LoadOhms));
                    break;
                case "A":
                    Write(string.Format(CultureInfo.InvariantCulture, "A{0:0.000}A\r\n", Amps));
                    break;
                case "SV":
                    if (number && value >= 0 && value <= 20)
                        volts = value;
                    break;
                case "SI":
                    if (number && value >= 0 && value <= 10)
                        ampsLimit = value;
                    break;
                case "KO":
                    if (command == "KOE" || command == "KOD")
                        output = command == "KOE";
                    break;
            }
        }
    }
}
