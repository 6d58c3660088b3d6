// Stand-in for a laser on Ethernet (there is none on this machine): a TCP server on a loopback
// port that speaks EtherPort's packets: F6 C7, payload length N (2 bytes, little-endian),
// version, tag, sequence number, channel, N payload bytes, 0xFF. A command's payload is its text
// and CR, bare or behind the 3-byte header of the USB reports (packetized mode). Each command is
// answered in one packet carrying the command's sequence number, from the laser's state: the
// prompt switch (on at power-up), the parameter table and the spot position of its display, which
// goes out in a SystemInfo packet.
//   mono Stubs.exe ether [PORT] [--stale N] [--silent N] [--prompt TEXT]
// PORT (default 55000; 0 takes a free one) is printed once the server listens. Faults:
// --stale N gives the reply to the Nth command the sequence number before its own (a late
// reply); --silent N makes the laser answer nothing from the Nth command on. --prompt sets the
// prompt text (default "LASER> ").
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    public class VirtualEtherLaser
    {
        private const byte SystemInfoTag = 1;

        private readonly ParameterTable table = new ParameterTable();
        private string prompt = "LASER> ";
        private bool promptOn = true;
        private byte spotX = 64, spotY = 32;
        private int commands;
        private int staleAt;
        private int silentFrom;

        public static int Run(string[] args)
        {
            VirtualEtherLaser laser = new VirtualEtherLaser();
            int port = 55000;
            int i = 1;
            if (args.Length > 1 && !args[1].StartsWith("--"))
            {
                port = int.Parse(args[i++], CultureInfo.InvariantCulture);
            }
            for (; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--stale")
                {
                    laser.staleAt = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                }
                else if (args[i] == "--silent")
                {
                    laser.silentFrom = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                }
                else if (args[i] == "--prompt")
                {
                    laser.prompt = args[i + 1];
                }
                else
                {
                    break;
                }
            }
            if (i < args.Length)
            {
                Console.Error.WriteLine("usage: Stubs.exe ether [PORT] [--stale N] [--silent N] [--prompt TEXT]");
                return 2;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("ether laser listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        laser.Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>Answers the packets of one connection until it closes or sends a bad frame.</summary>
        private void Serve(NetworkStream stream)
        {
            byte[] header = new byte[8];
            while (ReadAll(stream, header))
            {
                int length = header[2] | header[3] << 8;
                byte[] payload = new byte[length + 1];
                if (header[0] != 0xF6 || header[1] != 0xC7 || !ReadAll(stream, payload) || payload[length] != 0xFF)
                {
                    return;
                }
                int start = length >= 3 && payload[0] == 0 && payload[1] == 0 && payload[2] == length ? 3 : 0;
                string command = Encoding.ASCII.GetString(payload, start, length - start).Trim();
                commands++;
                if (silentFrom > 0 && commands >= silentFrom)
                {
                    continue;
                }
                byte seq = commands == staleAt ? (byte)(header[6] - 1) : header[6];
                byte tag = 0;
                byte[] reply = Answer(command, ref tag);
                byte[] packet = new byte[reply.Length + 9];
                packet[0] = 0xF6;
                packet[1] = 0xC7;
                packet[2] = (byte)reply.Length;
                packet[3] = (byte)(reply.Length >> 8);
                packet[4] = 1;
                packet[5] = tag;
                packet[6] = seq;
                packet[7] = header[7];
                reply.CopyTo(packet, 8);
                packet[packet.Length - 1] = 0xFF;
                stream.Write(packet, 0, packet.Length);
            }
        }

        private byte[] Answer(string command, ref byte tag)
        {
            if (command.Equals("?SPOT", StringComparison.OrdinalIgnoreCase))
            {
                tag = SystemInfoTag;
                return new byte[] { spotX, spotY };
            }
            string text = "";
            int eq = command.IndexOf('=');
            if (command.StartsWith("?"))
            {
                Parameter p = table.Find(command.Substring(1));
                text = p != null ? p.Value : "COMMAND NOT RECOGNISED";
            }
            else if (eq > 0)
            {
                string name = command.Substring(0, eq).Trim();
                string value = command.Substring(eq + 1).Trim();
                if (name.Equals("PROMPT", StringComparison.OrdinalIgnoreCase) && (value == "0" || value == "1"))
                {
                    promptOn = value == "1";
                }
                else if (name.Equals("SPOT", StringComparison.OrdinalIgnoreCase))
                {
                    string[] xy = value.Split(',');
                    byte x = 0, y = 0;
                    if (xy.Length != 2 || !byte.TryParse(xy[0], out x) || !byte.TryParse(xy[1], out y))
                    {
                        text = "INVALID VALUE";
                    }
                    else
                    {
                        spotX = x;
                        spotY = y;
                    }
                }
                else if (!table.TrySet(name, value))
                {
                    text = table.Find(name) != null ? "INVALID VALUE" : "COMMAND NOT RECOGNISED";
                }
            }
            else if (command != "")
            {
                text = "COMMAND NOT RECOGNISED";
            }
            if (text != "")
            {
                text += "\r\n";
            }
            return Encoding.ASCII.GetBytes(promptOn ? text + prompt : text);
        }

        private static bool ReadAll(Stream stream, byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
            {
                if ((n = stream.Read(buffer, got, buffer.Length - got)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
