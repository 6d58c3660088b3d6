/*
 * Declares a COM interop interface exposing a read-only last reading, a read-only wavelength and a
 * batch restart, with missing-documentation warnings suppressed.
 */
#pragma warning disable 1591

namespace Fieldmax2DLLServerNET {
	using System.Runtime.InteropServices;
	
	
	[TypeLibTypeAttribute(2064)]
	[GuidAttribute("575F35B2-ED53-422E-8AE0-27489E11D0E4")]
	[ComImport()]
	public interface _IFM2Device {
		
		/// <summary>
		/// Each dispatch ID must match the COM server's own, so the property and its getter carry
		/// the same one.
		/// </summary>
		[DispId(1745027162)]
		double LastData {
			
			[DispId(1745027162)]
			get;
		}
		
		[DispId(1745027144)]
		int Wavelength {
			
			[DispId(1745027144)]
			get;
		}
		
		[DispId(1610809454)]
		void RestartBatch();
	}
}

#pragma warning restore 1591
