using FileIO;

namespace CommsLibrary {
	/// <summary>
	/// Summary description for SpecifiedInputReport.
	/// </summary>
	
	internal class SpecifiedInputReport : InputReport
	{
		private byte [] arrData;
		
		public SpecifiedInputReport(HIDDevice oDev) : base(oDev)
		{
		} //SpecifiedInputReport
		
		/// <summary>
		/// Keeps the same array reference as Buffer, so changes made through either one show up in
		/// Data.
		/// </summary>
		public override void ProcessData ()
		{
			arrData = Buffer;
		} //ProcessData
		
		public byte [] Data
		{
			get
			{
				return arrData;
			}
		} //Data
		
	} //SpecifiedInputReport
	
} //CommsLibrary
