/*
 * Gives tests a pseudo-terminal pair made by socat, where a driver opens one end and a child mono
 * process emulating a laser model answers on the other. The constructor makes a temp directory for
 * this instance, starts socat, polls until both links exist and then starts the device.
 * StartDevice can swap or remove the device at any time. Dispose kills the device, then socat,
 * then deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A socat pty pair with a virtual serial device (mono Stubs.exe serial MODEL PORT) on one end.
    /// PortName is the end a driver opens.
    /// </summary>
    public sealed class VirtualSerialLaser : IDisposable
    {
        /// <summary>
        /// Shared by all instances and raised atomically, so each instance in one process gets its
        /// own directory.
        /// </summary>
        private static int count;
        private readonly Process socat;
        private Process device;
        private readonly string devicePort;
        private readonly string dir;

        public VirtualSerialLaser(string model, string portName = null)
        {
            // For example, the third instance in process 4242 gets the directory vlaser-4242-3
            // under the temp path.
            dir = Path.Combine(Path.GetTempPath(), "vlaser-" + Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref count));
            Directory.CreateDirectory(dir);
            PortName = portName ?? Path.Combine(dir, "laser");
            devicePort = Path.Combine(dir, "device");
            socat = Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", PortName, devicePort));
            // Waits at most 100 × 50 ms = 5 s for socat to create both links, then carries on
            // whether or not they exist.
            for (int i = 0; i < 100 && !(File.Exists(PortName) && File.Exists(devicePort)); i++)
            {
                Thread.Sleep(50);
            }
            StartDevice(model);
        }

        public string PortName { get; private set; }

        /// <summary>Replaces the device on the far end by another model, or by none (a silent laser).</summary>
        public void StartDevice(string model)
        {
            // Stopping first keeps at most one device process per instance; a null model leaves
            // the port with no responder.
            StopDevice();
            if (model != null)
            {
                device = Start("mono", string.Format("\"{0}\" serial {1} \"{2}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stubs.exe"), model, devicePort));
                // The device gets 300 ms to start before the caller goes on; nothing checks that
                // it is ready.
                Thread.Sleep(300);
            }
        }

        public void StopDevice()
        {
            if (device != null && !device.HasExited)
            {
                device.Kill();
                // Waiting for the exit makes sure the old process is gone before a new one opens
                // devicePort.
                device.WaitForExit();
            }
            device = null;
        }

        private static Process Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            // Child processes do not inherit LD_PRELOAD from the test runner's environment.
            info.EnvironmentVariables.Remove("LD_PRELOAD");
            return Process.Start(info);
        }

        public void Dispose()
        {
            StopDevice();
            if (!socat.HasExited)
            {
                socat.Kill();
                socat.WaitForExit();
            }
            // The recursive delete runs only after socat has been stopped, and removes the links
            // with the directory.
            Directory.Delete(dir, true);
        }
    }
}
