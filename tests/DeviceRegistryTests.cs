/*
 * The tests check the static Devices registry, which holds an array of slots per DeviceType:
 * CloseAllDevices must close a power meter yet leave a laser and the spectrometer open, and
 * ClearDeviceArray must reset every slot. They also check that ComPortInfo lists this machine's
 * serial ports.
 */
using System;
using System.IO.Ports;
using System.Linq;
using CommsLibrary;
using Xunit;

namespace Tests
{
    /// <summary>Uses the virtual power meter and the spectrometer list, so it runs with their tests.</summary>
    [Collection("PowerMeterAndSpectrometer")]
    public class DeviceRegistryTests
    {
        [Fact]
        public void CloseAllDevicesClosesOpenDevicesButLasersAndTheSpectrometer()
        {
            // Constructing Devices fills the static DeviceArray: four power-meter slots, two
            // spectrometer slots and none for EthernetLaser.
            new Devices();
            Assert.Equal(Enum.GetNames(typeof(DeviceType)).Length, Devices.DeviceArray.Length);
            Assert.Equal(4, Devices.DeviceArray[(int)DeviceType.ThorLabsPM100USB].Length);
            Assert.Equal(2, Devices.DeviceArray[(int)DeviceType.USB2000Spectrometer].Length);
            Assert.Null(Devices.DeviceArray[(int)DeviceType.EthernetLaser]);

            // This EtherPort is never connected; IsOpen is set directly so the test can show that
            // CloseAllDevices leaves lasers open.
            EtherPort laser = new EtherPort { IsOpen = true };
            ThorPM100USBDevice.GetDevices();
            ThorPM100USBDevice meter = new ThorPM100USBDevice("P0012345");
            meter.Open();
            USB2000SpectrometerDevice.GetDevices();
            USB2000SpectrometerDevice spectrometer = new USB2000SpectrometerDevice("USB2G14071");
            spectrometer.Open();
            Devices.DeviceArray[(int)DeviceType.Laser][0] = laser;
            Devices.DeviceArray[(int)DeviceType.ThorLabsPM100USB][1] = meter;
            Devices.DeviceArray[(int)DeviceType.USB2000Spectrometer][0] = spectrometer;

            Devices.CloseAllDevices();
            Assert.True(laser.IsOpen);
            Assert.False(meter.IsOpen);
            Assert.True(spectrometer.IsOpen);

            // Clearing resets each slot to an Undefined device but does not close the spectrometer
            // it held, so the test closes it.
            Devices.ClearDeviceArray();
            Assert.All(Devices.DeviceArray.Where(slots => slots != null).SelectMany(slots => slots),
                device => Assert.Equal(DeviceType.Undefined, device.TypeOfDevice));
            Assert.True(spectrometer.IsOpen);
            spectrometer.Close();
        }

        [Fact]
        public void GetComPortsInfoDescribesEachPortOfThisMachine()
        {
            // One entry per port is expected, in the same order as GetPortNames.
            var ports = ComPortInfo.GetComPortsInfo();
            Assert.Equal(SerialPort.GetPortNames(), ports.Select(port => port.Name));
            // No device inventory here: no caption names a port.
            Assert.All(ports, port => Assert.Equal("Name Unknown", port.Description));
        }
    }
}
