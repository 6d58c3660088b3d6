/*
 * Checks UsbHidPort against a virtual USB laser plugged in for each test. It covers finding the
 * device by its IDs, sending a command report and getting the reply through OnDataRecieved, and
 * the arrival and removal handling in ParseMessages. The class belongs to the VirtualUsb
 * collection, so xUnit never runs it in parallel with other classes in that collection.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CommsLibrary;
using Stubs;
using Xunit;

namespace Tests
{
    [Collection("VirtualUsb")]
    public class HidLayerTests
    {
        /// <summary>
        /// Builds a 65-byte output report: the command with a carriage return added starts at index
        /// 3, and index 2 holds the text length plus 3. For ?P the text ?P\r is 3 bytes, so index 2
        /// is 6 and the text ends at index 5.
        /// </summary>
        private static byte[] Command(string text)
        {
            byte[] buf = new byte[65];
            text += "\r";
            buf[2] = (byte)(text.Length + 3);
            Encoding.ASCII.GetBytes(text, 0, text.Length, buf, 3);
            return buf;
        }

        [Fact]
        public void CommandReachesTheDeviceAndItsReplyComesBackThroughOnDataRecieved()
        {
            // Unplug runs in the finally block, so the virtual device is removed even when an
            // assertion fails.
            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C9);
            try
            {
                UsbHidPort usb = new UsbHidPort { VendorId = 0x0D4D, ProductId = 0x00C9 };
                usb.CheckDevicePresent();
                Assert.NotNull(usb.SpecifiedDevice);
                Assert.Equal(65, usb.SpecifiedDevice.OutputReportLength);

                byte[] reply = null;
                bool sent = false;
                ManualResetEventSlim got = new ManualResetEventSlim();
                usb.OnDataRecieved += (sender, args) => { reply = args.data; got.Set(); };
                usb.OnDataSend += (sender, args) => sent = true;
                usb.SpecifiedDevice.SendData(Command("?WAVELENGTH"));

                Assert.True(got.Wait(4000));
                Assert.True(sent);
                Assert.Equal("?WAVELENGTH", laser.Commands[0]);
                // Byte 1 of the reply is 0, and byte 2 counts 2 more than the text, so a 5 there
                // yields the 3 characters of 800.
                Assert.Equal(0, reply[1]);
                Assert.Equal("800", Encoding.ASCII.GetString(reply, 3, reply[2] - 2));

                // An array shorter than the report goes out padded with zeros.
                got.Reset();
                byte[] shortCommand = Command("?P");
                // Cutting the report to 6 bytes keeps exactly the header and ?P\r.
                Array.Resize(ref shortCommand, 6);
                usb.SpecifiedDevice.SendData(shortCommand);
                Assert.True(got.Wait(4000));
                Assert.Equal("?P", laser.Commands[1]);
                Assert.Equal("1.25", Encoding.ASCII.GetString(reply, 3, reply[2] - 2));
                usb.SpecifiedDevice.Dispose();
            }
            finally
            {
                laser.Unplug();
            }
        }

        [Fact]
        public void ParseMessagesRaisesArrivalAndRemoval()
        {
            UsbHidPort usb = new UsbHidPort { VendorId = 0x0D4D, ProductId = 0x00C8 };
            string events = "";
            usb.OnDeviceArrived += (s, e) => events += "arrived ";
            usb.OnSpecifiedDeviceArrived += (s, e) => events += "specified-arrived ";
            usb.OnDeviceRemoved += (s, e) => events += "removed ";
            usb.OnSpecifiedDeviceRemoved += (s, e) => events += "specified-removed ";
            // The test registers a zero handle and then feeds messages to ParseMessages by hand.
            usb.RegisterHandle(IntPtr.Zero);

            VirtualUsbLaser laser = VirtualUsbLaser.Plug(0x00C8);
            // Message 0x0219 with parameter 0x8000 is handled as an arrival and finds the plugged
            // laser as the specified device; after Unplug the same message with 0x8004 is handled
            // as a removal.
            Message arrival = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8000), IntPtr.Zero);
            usb.ParseMessages(ref arrival);
            Assert.NotNull(usb.SpecifiedDevice);

            laser.Unplug();
            Message removal = Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8004), IntPtr.Zero);
            usb.ParseMessages(ref removal);
            Assert.Null(usb.SpecifiedDevice);

            // A message with another code raises nothing, as the event string still ends after the
            // four arrival and removal events.
            Message other = Message.Create(IntPtr.Zero, 0x0010, new IntPtr(0x8000), IntPtr.Zero);
            usb.ParseMessages(ref other);
            Assert.Equal("arrived specified-arrived removed specified-removed ", events);
        }
    }
}
