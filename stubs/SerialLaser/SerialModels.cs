// The models of virtual serial device that `mono Stubs.exe serial MODEL PORT` can run.
using System;
using System.Collections.Generic;

namespace Stubs
{
    /// <summary>
    /// Model names match ignoring case; Run takes the model from args[1] and the port from args[2],
    /// else returns 2.
    /// </summary>
    public static class SerialModels
    {
        public static readonly Dictionary<string, Func<VirtualSerialDevice>> Models =
            new Dictionary<string, Func<VirtualSerialDevice>>(StringComparer.OrdinalIgnoreCase)
        {
            { "laser", () => new LineLaser() },
            { "macallan", () => new MacallanLaser() },
            { "chameleon", () => new ChameleonLaser() },
            { "psp2010", () => new Psp2010Supply() },
            { "fidelity", () => new FidelityLaser() },
            { "rapidseed", () => new RapidSeedLaser() },
            { "talisker", () => new TaliskerLaser() },
        };

        public static int Run(string[] args)
        {
            Func<VirtualSerialDevice> create;
            if (args.Length < 3 || !Models.TryGetValue(args[1], out create))
            {
                Console.Error.WriteLine("usage: Stubs.exe serial MODEL PORT   (MODEL: " + string.Join(", ", Models.Keys) + ")");
                return 2;
            }
            create().Run(args[2]);
            return 0;
        }
    }
}
