/*
 * Base for incoming reports: SetData stores the bytes first, then lets the subclass interpret them
 * in ProcessData.
 */
using FileIO;

namespace CommsLibrary
{	
	internal abstract class InputReport : Report
	{
		
		public InputReport (HIDDevice oDev) : base (oDev)
		{			
		} //InputReport
		
		public void SetData (byte [] arrData)
		{
			SetBuffer (arrData);
			ProcessData ();
		} //SetData
		
		public abstract void ProcessData ();
		
	} //InputReport

} //CommsLibrary
