// Stand-in for the WaveScan program (the maker's software that runs a WaveScan USB spectrometer
// and serves it to other programs on 127.0.0.1:51123; neither is on this machine). It answers the
// text lines system:device?, system:snumber?, spectrum:peak? and spectrum:FWHM? (any case, one
// reply line each) and closes the connection on exit. Peak and FWHM are measured, in nm, on a
// spectrum it computes: a Gaussian line of its centre and width sampled on the instrument's
// wavelength grid.
//   mono Stubs.exe wavescan [--centre NM] [--fwhm NM] [--serial SN]
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Replies are computed afresh for each query. The grid is 400 + 0.05·i nm for i up to 14000,
    /// so it spans 400–1100 nm; with centre 800 the top sample is i = 8000, reported as "800.000".
    /// The line exp(-4 ln2 d²) falls to half at ±fwhm/2, and Width interpolates those crossings
    /// linearly, so it reads close to the set fwhm. Each client gets its own background thread.
    /// Options must come in flag/value pairs: an unknown flag, or a flag without its value, gives
    /// the usage message and exit code 2.
    /// </summary>
    public class VirtualWaveScan
    {
        public const int Port = 51123;
        private const double GridStart = 400, GridStep = 0.05;
        private const int GridPoints = 14001;

        private double centre = 800;
        private double fwhm = 10;
        private string serial = "WS-1024";

        public static int Run(string[] args)
        {
            VirtualWaveScan wavescan = new VirtualWaveScan();
            int i = 1;
            for (; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--centre")
                {
                    wavescan.centre = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
                }
                else if (args[i] == "--fwhm")
                {
                    wavescan.fwhm = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
                }
                else if (args[i] == "--serial")
                {
                    wavescan.serial = args[i + 1];
                }
                else
                {
                    break;
                }
            }
            if (i < args.Length)
            {
                Console.Error.WriteLine("usage: Stubs.exe wavescan [--centre NM] [--fwhm NM] [--serial SN]");
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("wavescan listening on 127.0.0.1:" + Port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => wavescan.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string command = line.Trim().ToLowerInvariant();
                        if (command == "exit")
                        {
                            return;
                        }
                        writer.WriteLine(Answer(command));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private string Answer(string command)
        {
            switch (command)
            {
                case "system:device?":
                    return "WaveScan USB";
                case "system:snumber?":
                    return serial;
                case "spectrum:peak?":
                case "spectrum:fwhm?":
                    double[] spectrum = Spectrum();
                    int peak = 0;
                    for (int i = 1; i < spectrum.Length; i++)
                    {
                        if (spectrum[i] > spectrum[peak])
                        {
                            peak = i;
                        }
                    }
                    double value = command == "spectrum:peak?" ? Wavelength(peak) : Width(spectrum, peak);
                    return value.ToString("0.000", CultureInfo.InvariantCulture);
                default:
                    return "ERROR: UNKNOWN COMMAND";
            }
        }

        private double Wavelength(double index)
        {
            return GridStart + index * GridStep;
        }

        private double[] Spectrum()
        {
            double[] spectrum = new double[GridPoints];
            for (int i = 0; i < GridPoints; i++)
            {
                double d = (Wavelength(i) - centre) / fwhm;
                spectrum[i] = Math.Exp(-4 * Math.Log(2) * d * d);
            }
            return spectrum;
        }

        /// <summary>Full width at half the peak, the crossings interpolated between samples.</summary>
        private double Width(double[] spectrum, int peak)
        {
            double half = spectrum[peak] / 2;
            int left = peak, right = peak;
            while (left > 0 && spectrum[left] > half)
            {
                left--;
            }
            while (right < spectrum.Length - 1 && spectrum[right] > half)
            {
                right++;
            }
            double l = left + (half - spectrum[left]) / (spectrum[left + 1] - spectrum[left]);
            double r = right - (half - spectrum[right]) / (spectrum[right - 1] - spectrum[right]);
            return (r - l) * GridStep;
        }
    }
}
