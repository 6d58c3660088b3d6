using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics; // used for event logging.

namespace CommsLibrary
{
	/// <summary>
	/// CommsLibrary enumerates the types of device that are supported (in at least some rudimentary way).
	/// </summary>
	public enum DeviceType
	{
		/// <summary>
		/// The numeric values index Devices.DeviceArray, so inserting or reordering members moves
		/// the slots.
		/// </summary>
		Laser,
		EthernetLaser,
		USBLaser,
		Simulator,
		ThorLabsPM100USB,
		ThorLabsBP209USB,
		LabMaxPowerMeter,
		LabMasterPowerMeter,
		FieldMasterPowerMeter,
		PowerMaxPowerMeter,
		FieldMaxIIPowerMeter,
		USB2000Spectrometer,
		WaveScanSpectrometer,
		OPO,
		ThorBeamProfiler,
		SpiricomCamera,
		PicoScope,
		PSP2010PSU,
		BlinkStick,
		/// <summary>
		/// Enum.GetNames counts 20 names, so DeviceArray has 20 slots and Undefined (255) has no
		/// slot.
		/// </summary>
		Undefined = 255
	}

	/// <summary>
	/// This interface class describes the most basic properties and methods that an instrument that connects to a PCs using a serial port must support.
	/// </summary>
	public interface IDevice
	{
		// Initially, TypeOfDevice is explicitly set to DeviceType.Laser.
		// This prevents a laser port and a simulator port from being confused.
		DeviceType TypeOfDevice
		{
			get;
			// Callers rely on this setter, so it has to stay even though the type is normally
			// fixed at construction.
			set;// set is required for deserialization of hardware descriptor
		}

		int DeviceInstance
		{
			get;
			set;
		}

		string DeviceName
		{
			get;
			set;
		}

		// Connected is distinct from IsOpen.
		// IsOpen just shows that the port can be opened by a client, 
		// but the commsFunction can determine whether the port is really 
		// connected to the device.
		bool Connected
		{
			get;
			set;
		}

		bool IsOpen
		{
			get;
			set;
		}

		DateTime LastReply
		{
			get;
			set;
		}

		DateTime LastQuery
		{
			get;
			set;
		}

		// calls GetDevices() then populates a dictionary with the available port names
		void GetDevices();

		Dictionary<string, int> DeviceList
		{
			get;
			set;
		}

		ArrayList FunctionList
		{
			get;
		}
		
		// The Open method prepares the device (e.g. determines the COM port address) and then
		// opens it for use.  The isOpen property will be set to true once the serial port object is 
		// configured and ready for use.
		void Open();

		// The Close method releases ownership of the physical and should be called when the Port is
		// no longer required by the client program.
		void Close();

		// The GetParam functions are a type safe way to query instruments that connect to PCs using serial ports.
		bool GetParam(string function, out string param);
		bool GetParam(string function, out int param);
		bool GetParam(string query, out float param);

		// The SendCommand function should only be used when the caller does not want to confirm the
		// action (by receiving a response) that the device has responded to the command.  If that confirmation
		// is desired then the RawTransaction method must be used.
		bool SendCommand(string command);
	}

	public interface ISerial
	{
		string PromptText
		{
			get;
		}

		string PortName
		{
			get;
			set;
		}

		int BaudRate
		{
			get;
			set;
		}

		int DelayBetweenBytes
		{
			get;
		}

		bool Transaction(string command, out string reply);
		void WriteLine(string text);
		string ReadLine();
		int ReadByte();
		void WriteByte(Char ch);
		bool GetMutex();
		void ReleaseMutex();
	}

	/// <summary>
	/// Holds one static registry for the process. Each new Devices instance replaces the whole
	/// array.
	/// </summary>
	public class Devices
	{
		/// <summary>
		/// The DeviceArray is static because (at this point) there is only one hardware set.  Eventually
		/// this hardware may need to be partitioned so that two hardware sets can run test scenarios in 
		/// parallel, e.g. lower cost.
		/// </summary>
		public static Device[][] DeviceArray;

		/// <summary>
		/// Devices Constructor.  Allocates storage for the DeviceArray and creates instances of the Device class
		/// for each of the entries in our jagged array of instrument objects.
		/// </summary>
		public Devices()
		{
			string[] deviceTypes = Enum.GetNames(typeof(DeviceType));

      // Slots are sized by the number of names, not by the largest value. Types given no row
      // below, such as EthernetLaser and Simulator, stay null.
      DeviceArray = new Device[deviceTypes.Length][];

      // entry [DeviceType][instance instantiations] 
      DeviceArray[(int)DeviceType.Laser] = new Device[1] { new Device() };
      // The array length is the number of instances of that type that can be registered.
      DeviceArray[(int)DeviceType.ThorLabsPM100USB] = new Device[4] { new Device(), new Device(), new Device(), new Device() };
      DeviceArray[(int)DeviceType.ThorLabsBP209USB] = new Device[4] { new Device(), new Device(), new Device(), new Device() };
      DeviceArray[(int)DeviceType.LabMaxPowerMeter] = new Device[4] { new Device(), new Device(), new Device(), new Device() };
      DeviceArray[(int)DeviceType.LabMasterPowerMeter] = new Device[4] { new Device(), new Device(), new Device(), new Device() };
      DeviceArray[(int)DeviceType.FieldMasterPowerMeter] = new Device[4] { new Device(), new Device(), new Device(), new Device() };
      DeviceArray[(int)DeviceType.PowerMaxPowerMeter] = new Device[4] { new Device(), new Device(), new Device(), new Device() };
      DeviceArray[(int)DeviceType.FieldMaxIIPowerMeter] = new Device[1] { new Device() };
      DeviceArray[(int)DeviceType.USB2000Spectrometer] = new Device[2] { new Device(), new Device() };
      DeviceArray[(int)DeviceType.WaveScanSpectrometer] = new Device[1] { new Device() };
      DeviceArray[(int)DeviceType.OPO] = new Device[1] { new Device() };
      DeviceArray[(int)DeviceType.ThorBeamProfiler] = new Device[2] { new Device(), new Device() };
      DeviceArray[(int)DeviceType.SpiricomCamera] = new Device[2] { new Device(), new Device() };
      DeviceArray[(int)DeviceType.PicoScope] = new Device[2] { new Device(), new Device() };
      DeviceArray[(int)DeviceType.PSP2010PSU] = new Device[2] { new Device(), new Device() };
		}//end public Devices() Constructor

		/// <summary>
		/// Throws NullReferenceException if no Devices instance has been built yet.
		/// </summary>
		public static void CloseAllDevices()
		{
			// Step through each array entry closing all open devices that are not owned by Emacs.
			foreach (Device[] array in DeviceArray)
			{
				if (array != null)
				{
					foreach (Device device in array)
					{
						if (device != null)
						{
							// Laser types and the USB2000 spectrometer are left open; only other
							// open devices are closed.
							if (
									(device.IsOpen) &&
									(device.TypeOfDevice != DeviceType.Laser) &&
									(device.TypeOfDevice != DeviceType.EthernetLaser) &&
									(device.TypeOfDevice != DeviceType.USBLaser) &&
									(device.TypeOfDevice != DeviceType.USB2000Spectrometer)
							)
							{
								device.Close();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each slot gets a fresh Device without the old one being closed, so open ports are not
		/// released here.
		/// </summary>
		public static void ClearDeviceArray()
		{
			foreach (Device[] array in DeviceArray)
			{
				if (array == null) continue;
				for (int i = 0; i < array.Length; i++)
				{
					array[i] = new Device();
				}
			}
		}
	}// end Devices Class
}
