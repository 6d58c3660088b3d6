/*
 * Console check of both drivers. It prints every serial port, opens a FidelityPort on the given
 * port and sends the query through GetParam. Then it opens every spectrometer through NETWrapper
 * and prints the wavelength of each one's brightest pixel. It exits with 2 for missing arguments,
 * 1 when no laser answers or the query fails, and 0 otherwise.
 */
using System;
using CommsLibrary;
using OmniDriver;

namespace Example
{
    /// <summary>
    /// Lists the serial ports, asks a laser one query, then reads every spectrometer.
    /// Usage: mono Example.exe PORT QUERY
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe PORT QUERY");
                return 2;
            }

            foreach (ComPortInfo port in ComPortInfo.GetComPortsInfo())
            {
                Console.WriteLine("port {0}: {1}", port.Name, port.Description);
            }

            FidelityPort laser = new FidelityPort(args[0]);
            laser.Open();
            // Open alone doesn't show that a laser is there; Connected decides whether the query
            // is sent.
            if (!laser.Connected)
            {
                Console.WriteLine("no laser answered on {0}", args[0]);
                return 1;
            }
            Console.WriteLine("laser prompt: {0}", laser.PromptText);
            string reply;
            bool ok = laser.GetParam(args[1], out reply);
            // The reply is printed either way; on failure it holds what the laser sent back.
            Console.WriteLine(ok ? "{0} -> {1}" : "{0} failed, the laser replied \"{1}\"", args[1], reply);
            laser.Close();

            NETWrapper wrapper = new NETWrapper();
            wrapper.CreateWrapper();
            int count = wrapper.openAllSpectrometers();
            for (int i = 0; i < count; i++)
            {
                double[] spectrum = wrapper.getSpectrum(i);
                double[] wavelengths = wrapper.getWavelengths(i);
                // This linear scan keeps the first pixel on ties. For example, counts {3, 9, 9, 4}
                // give peak 1, and wavelengths[1] is printed.
                int peak = 0;
                for (int pixel = 1; pixel < spectrum.Length; pixel++)
                {
                    if (spectrum[pixel] > spectrum[peak])
                    {
                        peak = pixel;
                    }
                }
                Console.WriteLine("spectrometer {0} {1}: maximum at {2:0.0} nm", wrapper.getSerialNumber(i), wrapper.getName(i), wavelengths[peak]);
            }
            wrapper.closeAllSpectrometers();
            // Only the laser query decides this code; the spectrometer pass never changes it.
            return ok ? 0 : 1;
        }
    }
}
