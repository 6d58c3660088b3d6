// Stands in for Thorlabs' beam profiler driver for .NET (Thorlabs.BP2, Thorlabs.BP2._64): the
// TLBP2 session and the bp2_* structures that ThorBP209USBDevice calls. The profilers it finds and
// opens are the virtual ones in Stubs.BeamProfiler.Attached.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Stubs;
using Thorlabs.BP2;

namespace Thorlabs.BP2
{
    public struct bp2_device
    {
        public string ResourceString;
    }

    /// <summary>One slit's scan: positions in micrometres and intensities in percent.</summary>
    public struct bp2_slit_data
    {
        public int SlitSampleCount;
        public float[] SlitSamplesPositions;
        public float[] SlitSamplesIntensities;
    }

    public struct bp2_calculations
    {
        public float CentroidPos;
    }
}

namespace Thorlabs.BP2._64
{
    /// <summary>
    /// A session with one profiler. Failures are thrown as ExternalException carrying the VISA
    /// status code; calls that succeed return 0.
    /// </summary>
    public class TLBP2 : IDisposable
    {
        /// <summary>VISA status of a resource that is not (or no longer) present.</summary>
        private const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
        /// <summary>Instrument driver status of a second parameter out of range.</summary>
        private const int VI_ERROR_PARAMETER2 = unchecked((int)0xBFFC0002);

        private BeamProfiler profiler;

        /// <summary>A session that is bound to no instrument, for finding the connected ones.</summary>
        public TLBP2(IntPtr instrumentHandle)
        {
        }

        public TLBP2(string resourceName, bool idQuery, bool resetDevice)
        {
            profiler = BeamProfiler.Find(resourceName);
            if (profiler == null)
                throw new ExternalException("Resource not found: " + resourceName, VI_ERROR_RSRC_NFOUND);
            profiler.Open();
        }

        /// <summary>
        /// Gives the number of profilers attached and, when an array is passed, fills it with as
        /// many of them as fit.
        /// </summary>
        public int get_connected_devices(bp2_device[] devices, out uint deviceCount)
        {
            BeamProfiler[] attached = BeamProfiler.List();
            deviceCount = (uint)attached.Length;
            for (int i = 0; devices != null && i < devices.Length && i < attached.Length; i++)
                devices[i].ResourceString = attached[i].ResourceString;
            return 0;
        }

        public int set_drum_speed_ex(double speed, out ushort deviceStatus, out double actualSpeed)
        {
            if (speed > Device().MaxDrumSpeed)
                throw new ExternalException("Drum speed out of range: " + speed, VI_ERROR_PARAMETER2);
            Device().SetDrumSpeed(speed);
            deviceStatus = Device().Status;
            actualSpeed = Device().DrumSpeed;
            return 0;
        }

        public int get_drum_speed(out double speed)
        {
            speed = Device().DrumSpeed;
            return 0;
        }

        public int set_position_correction(bool enable)
        {
            Device().PositionCorrection = enable;
            return 0;
        }

        public int set_auto_gain(bool enable)
        {
            Device().AutoGain = enable;
            return 0;
        }

        public int set_speed_correction(bool enable)
        {
            Device().SpeedCorrection = enable;
            return 0;
        }

        public int set_reference_position(int slitIndex, int referenceType, double position)
        {
            Device().SetReferencePosition(slitIndex, referenceType, position);
            return 0;
        }

        public int get_device_status(out ushort status)
        {
            status = Device().Status;
            return 0;
        }

        /// <summary>
        /// Takes the latest scan: fills one entry of each array per slit (as many as fit) and
        /// gives the scan's time since the session opened and the time between scans, in ms.
        /// </summary>
        public int get_slit_scan_data(bp2_slit_data[] slitData, bp2_calculations[] calculations,
            out double timestamp, out float callbackInterval, double[] powerValues)
        {
            Device().Scan(slitData, calculations, out timestamp, out callbackInterval);
            return 0;
        }

        public void Dispose()
        {
            if (profiler != null)
                profiler.Close();
            profiler = null;
        }

        private BeamProfiler Device()
        {
            if (profiler == null)
                throw new ObjectDisposedException("TLBP2");
            if (BeamProfiler.Find(profiler.ResourceString) != profiler)
                throw new ExternalException("Resource not found: " + profiler.ResourceString, VI_ERROR_RSRC_NFOUND);
            return profiler;
        }
    }
}

namespace Stubs
{
    /// <summary>
    /// A virtual slit beam profiler with four slits on a spinning drum: slits 0 and 2 scan along
    /// x, 1 and 3 along y, across a 9 mm aperture. The beam on it is Gaussian, centred on
    /// (BeamX, BeamY) with a 1/e² diameter BeamDiameter, all in micrometres. Each drum turn makes
    /// one scan; a scan not yet taken sets bit 1 (value 2) of the status. The drum takes
    /// time to reach a new speed (SpinUpRate, Hz a second). The profilers plugged in are those
    /// in Attached.
    /// </summary>
    public class BeamProfiler
    {
        public const ushort ScanAvailable = 2;
        public const int SamplesPerSlit = 256;
        public const double Aperture = 9000;

        public static readonly List<BeamProfiler> Attached = new List<BeamProfiler>
        {
            new BeamProfiler("M00412345")
        };

        public BeamProfiler(string serial)
        {
            Serial = serial;
        }

        public string Vendor { get; set; } = "0x1313";
        public string Product { get; set; } = "0x8019";
        public string Serial { get; set; }
        public double BeamX { get; set; } = 150;
        public double BeamY { get; set; } = -80;
        public double BeamDiameter { get; set; } = 1200;
        /// <summary>Peak intensity in percent of full scale at unit gain; above 100 saturates.</summary>
        public double PeakIntensity { get; set; } = 60;
        public double SpinUpRate { get; set; } = 20;
        /// <summary>The fastest the drum turns, in Hz; a faster speed is refused.</summary>
        public double MaxDrumSpeed { get; set; } = 20;

        public bool IsOpen { get; private set; }
        public bool PositionCorrection { get; set; }
        public bool AutoGain { get; set; }
        public bool SpeedCorrection { get; set; }
        public readonly double[] ReferencePositions = new double[4];
        public readonly int[] ReferenceTypes = new int[4];

        private readonly object sync = new object();
        private double startSpeed, targetSpeed;
        private DateTime speedSetAt, openedAt, lastScanAt;

        public string ResourceString
        {
            get { return "USB0::" + Vendor + "::" + Product + "::" + Serial + "::RAW"; }
        }

        /// <summary>The drum speed now, in Hz: moving from the last speed to the one set.</summary>
        public double DrumSpeed
        {
            get
            {
                lock (sync)
                {
                    double change = SpinUpRate * (DateTime.Now - speedSetAt).TotalSeconds;
                    if (Math.Abs(targetSpeed - startSpeed) <= change)
                        return targetSpeed;
                    return startSpeed + Math.Sign(targetSpeed - startSpeed) * change;
                }
            }
        }

        public ushort Status
        {
            get
            {
                lock (sync)
                {
                    double speed = DrumSpeed;
                    bool turned = speed > 0 && (DateTime.Now - lastScanAt).TotalSeconds >= 1 / speed;
                    return turned ? ScanAvailable : (ushort)0;
                }
            }
        }

        internal static BeamProfiler[] List()
        {
            lock (Attached)
                return Attached.ToArray();
        }

        internal static BeamProfiler Find(string resourceString)
        {
            foreach (BeamProfiler profiler in List())
            {
                if (string.Equals(profiler.ResourceString, resourceString, StringComparison.OrdinalIgnoreCase))
                    return profiler;
            }
            return null;
        }

        internal void Open()
        {
            lock (sync)
            {
                IsOpen = true;
                openedAt = lastScanAt = DateTime.Now;
            }
        }

        internal void Close()
        {
            lock (sync)
                IsOpen = false;
        }

        internal void SetDrumSpeed(double speed)
        {
            lock (sync)
            {
                startSpeed = DrumSpeed;
                targetSpeed = speed;
                speedSetAt = DateTime.Now;
            }
        }

        internal void SetReferencePosition(int slit, int type, double position)
        {
            lock (sync)
            {
                ReferenceTypes[slit] = type;
                ReferencePositions[slit] = position;
            }
        }

        internal void Scan(bp2_slit_data[] slitData, bp2_calculations[] calculations, out double timestamp, out float interval)
        {
            lock (sync)
            {
                DateTime now = DateTime.Now;
                double speed = DrumSpeed;
                double w = BeamDiameter / 2;
                // With auto gain the peak is brought to 80 % of full scale.
                double peak = AutoGain ? 80 : PeakIntensity;
                for (int slit = 0; slit < 4; slit++)
                {
                    double centre = slit % 2 == 0 ? BeamX : BeamY;
                    float[] positions = new float[SamplesPerSlit];
                    float[] intensities = new float[SamplesPerSlit];
                    double sum = 0, moment = 0;
                    for (int m = 0; m < SamplesPerSlit; m++)
                    {
                        double x = -Aperture / 2 + Aperture * m / (SamplesPerSlit - 1);
                        double d = x - centre;
                        double intensity = Math.Min(100, peak * Math.Exp(-2 * d * d / (w * w)));
                        positions[m] = (float)x;
                        intensities[m] = (float)intensity;
                        sum += intensity;
                        moment += x * intensity;
                    }
                    if (slitData != null && slit < slitData.Length)
                    {
                        slitData[slit].SlitSampleCount = SamplesPerSlit;
                        slitData[slit].SlitSamplesPositions = positions;
                        slitData[slit].SlitSamplesIntensities = intensities;
                    }
                    if (calculations != null && slit < calculations.Length)
                        calculations[slit].CentroidPos = sum > 0 ? (float)(moment / sum) : float.NaN;
                }
                timestamp = (now - openedAt).TotalMilliseconds;
                interval = speed > 0 ? (float)(1000 / speed) : 0;
                lastScanAt = now;
            }
        }
    }
}
