// Command-line entry of the stand-ins that run as their own process (the virtual devices):
//   mono Stubs.exe <device> [options]
using System;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "serial":
                    return SerialModels.Run(args);
                case "ether":
                    return VirtualEtherLaser.Run(args);
                case "wavescan":
                    return VirtualWaveScan.Run(args);
                default:
                    Console.Error.WriteLine("usage: Stubs.exe <device> [options]");
                    return 2;
            }
        }
    }
}
