/*
 * Exposes a scope, driven through the ps2000 native library, as a Device with two readable
 * functions: the peak and the average of channel A. Open connects to the first unit, keeps the
 * returned handle and makes its batch-and-serial string the only entry of the shared device list;
 * Close releases the handle. Each recognised GetParam call runs GrabImmediate. That method starts
 * the built-in signal generator and captures BUFFER_SIZE samples on channel A into buffer_a,
 * waiting at most about 2 seconds for the block. The samples are then reduced to one value. The
 * string, int and float forms differ only in how they return that value.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Timers;


namespace CommsLibrary
{
    public class PicoScopeDevice : Device
    {
        /// <summary>
        /// Timebase index handed to the driver; GrabImmediate raises it until the driver accepts
        /// it, and the raised value persists between captures.
        /// </summary>
        private Int16 timebase = 8;
        /// <summary>
        /// Samples per capture; every buffer holds this many entries, and GetAverageA divides by
        /// it.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// times and the four channel buffers are allocated once and filled by GetTimesAndValues
        /// from their first element onward.
        /// </summary>
        private int[] times;
        private Int16[] buffer_a;
        private Int16[] buffer_b;
        private Int16[] buffer_c;
        private Int16[] buffer_d;

        /// <summary>
        /// Shared by all instances: serial string to instance index, filled by GetDevices or Open;
        /// at most one unit is listed, always with index 0.
        /// </summary>
        private static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        private static ArrayList functionList = new ArrayList { "PeakValueChanA", "AverageValueChanA" };

        /// <summary>
        /// Driver handle; 0 means no unit is open, and Open checks this before opening again.
        /// </summary>
        private Int16 handle;
        /// <summary>
        /// Set by the timer callback on another thread to end GrabImmediate's wait for the ready
        /// flag.
        /// </summary>
        private bool timerExpired = false;

        /// <summary>
        /// Numbered from 0 in declaration order; PS2000_NONE equals 5 and is passed as the trigger
        /// source in GrabImmediate.
        /// </summary>
        private enum enPS2000Channel
        {
            PS2000_CHANNEL_A,
            PS2000_CHANNEL_B,
            PS2000_CHANNEL_C,
            PS2000_CHANNEL_D,
            PS2000_EXTERNAL,
            PS2000_MAX_CHANNELS = PS2000_EXTERNAL,
            PS2000_NONE = PS2000_MAX_CHANNELS + 1
        };

        private enum enPS2000TriggerDirection
        {
            PS2000_RISING,	/* default */
            PS2000_FALLING,
            PS2000_MAX_DIRS
        };
        /// <summary>
        /// Selects which line GetInfo returns; only PS2000_BATCH_AND_SERIAL is used.
        /// </summary>
        private enum PS2000_INFO
        {
            PS2000_DRIVER_VERSION,
            PS2000_USB_VERSION,
            PS2000_HARDWARE_VERSION,
            PS2000_VARIANT_INFO,
            PS2000_BATCH_AND_SERIAL,
            PS2000_CAL_DATE,
            PS2000_ERROR_CODE,
            PS2000_KERNEL_DRIVER_VERSION
        };

        public static Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }

        public static ArrayList FunctionList
        {
            get { return functionList; }
        }


        private string deviceName = "";
            
        /// <summary>
        /// Accepts only a name present in DeviceList; then Connected is set and DeviceInstance is
        /// taken from the list. An unknown name leaves deviceName unchanged but clears Connected
        /// and sets DeviceInstance to 0.
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            set
            {
                if (DeviceList.ContainsKey(value))
                {
                    deviceName = value;
                    Connected = true;
                    DeviceInstance = DeviceList[value];
                }
                else
                {
                    DeviceInstance = 0;
                    Connected = false;
                }
            }
        }

        /// <summary>
        /// The shared dictionary is assigned to the base class, so both refer to the same device
        /// list.
        /// </summary>
        public PicoScopeDevice()
        {
            TypeOfDevice = DeviceType.PicoScope;
            DeviceInstance = 0;
            base.DeviceList = deviceList;

            times = new int[BUFFER_SIZE];
            buffer_a = new short[BUFFER_SIZE];
            buffer_b = new short[BUFFER_SIZE];
            buffer_c = new short[BUFFER_SIZE];
            buffer_d = new short[BUFFER_SIZE];
        }

        #region "Dll entries"
        [DllImport("ps2000.dll", EntryPoint = "ps2000_apply_fix")]
        public static extern void ApplyFix(Int32 fixNUmber, Int16 value);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_open_unit")]
        private static extern Int16 OpenUnit();

        [DllImport("ps2000.dll", EntryPoint = "ps2000_close_unit")]
        private static extern Int16 CloseUnit(Int16 handle);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_get_unit_info")]
        private static extern Int16 GetInfo(Int16 handle, out byte reply, Int16 len, Int16 line);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_set_trigger")]
        private static extern Int16 SetTrigger(
            Int16 handle,
            Int16 source,
            Int16 threshold,
            Int16 direction,
            Int16 delay,
            Int16 auto_trigger_ms);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_get_timebase")]
        private static extern Int16 GetTimebase(
            Int16 handle,
            Int16 timebase,
            int no_of_samples,
            out int time_interval,
            out Int16 time_units,
            Int16 oversample,
            out int max_samples);


        [DllImport("ps2000.dll", EntryPoint = "ps2000_set_channel")]
        private static extern Int16 SetChannel(
            Int16 handle,
            Int16 channel,
            Int16 enabled,
            Int16 dc,
            Int16 range);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_run_block")]
        private static extern Int16 RunBlock(
            Int16 handle,
            int no_of_samples,
            Int16 timebase,
            Int16 oversample,
            out int time_indisposed_ms);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_ready")]
        private static extern Int16 Ready(Int16 handle);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_stop")]
        private static extern Int16 Stop(Int16 handle);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_get_times_and_values")]
        private static extern Int16 GetTimesAndValues(
                            Int16 handle,
                            out int times,
                            out Int16 buffer_a,
                            out Int16 buffer_b,
                            out Int16 buffer_c,
                            out Int16 buffer_d,
                            out Int16 overflow,
                            Int16 time_units,
                            int no_of_values);

        [DllImport("ps2000.dll", EntryPoint = "ps2000_set_sig_gen_built_in")]
        private static extern Int16 GenerateSignal(
            Int16 handle,
            int offsetVoltage,
            int pkToPk,
            int waveType,
            float startFrequency,
            float stopFrequency,
            float increment,
            float dwellTime,
            int sweepType,
            int sweeps);

        #endregion

        /// <summary>
        /// Opens the first unit only to read its serial string, then closes it. If the native calls
        /// throw, for example when the library cannot be loaded, the list is cleared. If the
        /// returned handle is not positive, the list keeps its previous content.
        /// </summary>
        public static void GetDevices()
        {
            Int16 handle = 0;

            try
            {
                ApplyFix(485331304, 4582);

                handle = OpenUnit();
            }
            catch
            {
                deviceList.Clear();
                return;
            }
            if (handle > 0)
            {
                deviceList.Clear();
                byte[] Reply = new byte[20];

                // GetInfo writes at most 20 bytes starting at Reply[0] and returns the text
                // length; the decoded string is cut to that length, dropping the unused zero
                // bytes.
                int length = GetInfo(handle, out Reply[0], 20, (Int16)PS2000_INFO.PS2000_BATCH_AND_SERIAL);
                string sn = Encoding.UTF8.GetString(Reply);
                sn = sn.Remove(length);
                deviceList.Add(sn, 0);
            }
            CloseUnit(handle);
        }

        /// <summary>
        /// Does nothing while a handle is held. A positive handle marks the device open and
        /// connected and replaces the device list with this unit's serial. A handle of zero or less
        /// resets the handle to 0, and an exception clears Connected.
        /// </summary>
        public override void Open()
        {
            try
            {
                if (handle == 0)
                {
                    ApplyFix(485331304, 4582);
                    handle = OpenUnit();

                    if (handle > 0)
                    {
                        IsOpen = Connected = true;

                        deviceList.Clear();
                        byte[] Reply = new byte[20];

                        int length = GetInfo(handle, out Reply[0], 20, (Int16)PS2000_INFO.PS2000_BATCH_AND_SERIAL);
                        string sn = Encoding.UTF8.GetString(Reply);
                        sn = sn.Remove(length);
                        deviceList.Add(sn, 0);
                    }
                    else
                    {
                        IsOpen = false;
                        handle = 0;
                    }
                }
            }
            catch (Exception)
            {
                Connected = false;
            }
        }

        /// <summary>
        /// Resetting the handle to 0 lets a later Open connect again.
        /// </summary>
        public override void Close()
        {
            CloseUnit(handle);
            IsOpen = false;
            handle = 0;
        }


        /// <summary>
        /// Returns false while not open; for a recognised name each call runs a full capture, which
        /// can block for about 2 seconds, before formatting the value.
        /// </summary>
        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            param = string.Empty;
            if (IsOpen)
            {
                switch (function)
                {
                    case "PeakValueChanA":
                        param = GetPeakA().ToString();
                        break;
                    case "AverageValueChanA":
                        param = GetAverageA().ToString();
                        break;
                    default:
                        break;
                }
                success = true;
            }
            return (success);
        }

        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            param = -1;
            if (IsOpen)
            {
                switch (function)
                {
                    case "PeakValueChanA":
                        param = GetPeakA();
                        break;
                    case "AverageValueChanA":
                        param = GetAverageA();
                        break;
                    default:
                        break;
                }
                success = true;
            }
            return (success);
        }

        public override bool GetParam(string function, out float param)
        {
            bool success = false;
            param = float.NaN;
            if (IsOpen)
            {
                switch (function)
                {
                    case "PeakValueChanA":
                        param = GetPeakA();
                        break;
                    case "AverageValueChanA":
                        param = GetAverageA();
                        break;
                    default:
                        break;
                }
                success = true;
            }
            return (success);

        }

        /// <summary>
        /// Largest sample in buffer_a after a fresh capture; because max starts at 0, a capture
        /// with only negative samples reports 0.
        /// </summary>
        private int GetPeakA()
        {
            GrabImmediate();
            int max = 0;
            foreach (int i in buffer_a)
            {
				if (i > max)
				{
					max = i;
				}
			}
			return (max);
        }

        /// <summary>
        /// Integer mean truncated toward zero, so a sum of 2050 gives 2; the int sum cannot
        /// overflow, since 1024 × 32767 is about 33.5 million.
        /// </summary>
        private int GetAverageA()
        {
            GrabImmediate();
            int sum = 0;
            foreach (int i in buffer_a)
            {
                    sum += i;
            }
            return (sum / BUFFER_SIZE);
        }

        private void GrabImmediate()
        {

            Int16 overflow = 0;
            Int16 time_units = 0;
            Int16 oversample = 1;
            int no_of_samples = BUFFER_SIZE;
            int max_samples = 0;
            int time_indisposed_ms;
            int time_interval = 0;

            GenerateSignal(handle, 0, 1000000, 1, 1000, 1000, 0, 0, 2, 0);
            SetTrigger(handle, (Int16)enPS2000Channel.PS2000_NONE, 0, (Int16)enPS2000TriggerDirection.PS2000_RISING, 0, 0);

            // Starts from the stored timebase and increments it while GetTimebase returns 0 and
            // the index is below 1000; the index it stops at is used for RunBlock.
            while (GetTimebase(handle, timebase, no_of_samples, out time_interval, out time_units, oversample, out max_samples) == 0 && timebase < 1000)

                timebase++;

            SetChannel(handle, (Int16)enPS2000Channel.PS2000_CHANNEL_A, 1, 1, 8);
            RunBlock(handle, no_of_samples, timebase, oversample, out time_indisposed_ms);

            // A 2-second timer bounds the wait: Ready is polled every 100 ms until it is nonzero
            // or the Elapsed handler sets timerExpired.
            System.Timers.Timer tmr = new System.Timers.Timer();
            tmr.Interval = 2000; // 2000ms = 2s
            timerExpired = false;
            tmr.Elapsed += new ElapsedEventHandler(tmr_Elapsed);
            tmr.Start();
            while ((Ready(handle) == 0) && (timerExpired == false))
            {
                System.Threading.Thread.Sleep(100);
            }
            tmr.Stop();
            // Stop and the copy run whether or not the block finished; times and buffers B to D
            // are also filled, but only buffer_a is reduced.
            Stop(handle);
            GetTimesAndValues(handle,
                out times[0],
                out buffer_a[0],
                out buffer_b[0],
                out buffer_c[0],
                out buffer_d[0],
                out overflow,
                time_units,
                no_of_samples);
        }

        /// <summary>
        /// Runs on a thread-pool thread and only sets the flag polled in GrabImmediate.
        /// </summary>
        private void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            timerExpired = true;
        }
    }
}
