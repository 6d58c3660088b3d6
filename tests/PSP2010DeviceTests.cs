/*
 * Tests PSP2010Device against a virtual serial supply. WithSupply sets the shared laser port name
 * to the machine UART so the scan skips it, deletes any leftover link at the supply path, and runs
 * the test inside a VirtualSerialLaser in psp2010 mode. It deletes the link again even if the test
 * throws. One test finds, opens and drives the supply and reads volts and amps as float and int.
 * The other stops the supply to show that a failed read and a device that is no longer found both
 * give false.
 */
using System;
using System.IO;
using CommsLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The supply sits on a pty linked as /dev/ttyUSB47, where SerialPort.GetPortNames finds it. The
    /// scan skips /dev/ttyS0, this machine's real UART, as the laser's port.
    /// </summary>
    public class PSP2010DeviceTests
    {
        /// <summary>
        /// This path must match the pty link that the virtual supply creates, because the scan
        /// lists ports by name.
        /// </summary>
        private const string SupplyPort = "/dev/ttyUSB47";

        private static void WithSupply(Action<VirtualSerialLaser> test)
        {
            // laserPortName is static, so it is set before every scan that these tests run.
            PSP2010Device.laserPortName = "/dev/ttyS0";
            // A stale link left by an earlier run is deleted so the virtual supply can create a
            // fresh one at the same path.
            File.Delete(SupplyPort);
            try
            {
                using (VirtualSerialLaser supply = new VirtualSerialLaser("psp2010", SupplyPort))
                {
                    test(supply);
                }
            }
            finally
            {
                File.Delete(SupplyPort);
            }
        }

        [Fact]
        public void GetDevicesFindsTheSupplyWhichReadsVoltsAndAmpsOfItsLoad()
        {
            WithSupply(supply =>
            {
                PSP2010Device.GetDevices();
                Assert.True(PSP2010Device.DeviceList.ContainsKey(SupplyPort));
                PSP2010Device psu = new PSP2010Device(SupplyPort);
                psu.Open();
                Assert.True(psu.IsOpen);
                // After these two commands the supply reads 5.5 V and 0.55 A. That is 0.1 A per
                // volt, as from a 10 Ω load.
                Assert.True(psu.SendCommand("SV 05.50"));
                Assert.True(psu.SendCommand("KOE"));
                float volts, amps;
                Assert.True(psu.GetParam("ReadVoltage", out volts));
                Assert.Equal(5.5f, volts);
                Assert.True(psu.GetParam("ReadCurrent", out amps));
                Assert.Equal(0.55f, amps);
                int wholeVolts;
                // The int overload gives 5 for 5.5. Rounding, whether to even or away from zero,
                // would give 6, so the value is truncated.
                Assert.True(psu.GetParam("ReadVoltage", out wholeVolts));
                Assert.Equal(5, wholeVolts);
                psu.Close();
                Assert.False(psu.IsOpen);
            });
        }

        [Fact]
        public void NoSupplyFoundAndAFailedReadGiveFalse()
        {
            WithSupply(supply =>
            {
                PSP2010Device.GetDevices();
                PSP2010Device psu = new PSP2010Device(SupplyPort);
                psu.Open();
                // The supply is stopped after Open, so the next read gets no reply and returns
                // false even with a string out parameter.
                supply.StopDevice();
                string text;
                Assert.False(psu.GetParam("ReadCurrent", out text));
                psu.Close();

                // Scanning again after the stop drops the port. Open on that port then leaves
                // IsOpen false, and Close still runs without throwing.
                PSP2010Device.GetDevices();
                Assert.False(PSP2010Device.DeviceList.ContainsKey(SupplyPort));
                psu = new PSP2010Device(SupplyPort);
                psu.Open();
                Assert.False(psu.IsOpen);
                float volts;
                Assert.False(psu.GetParam("ReadVoltage", out volts));
                psu.Close();
                Assert.False(psu.IsOpen);
            });
        }
    }
}
