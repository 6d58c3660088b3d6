/*
 * Parses doubles with double.TryParse, accepting exactly "0" before delegating.
 */
namespace CommsLibrary
{
	public class MyDouble
	{
		public static bool TryParse (string text, out double result)
		{
			if (text == "0") {
				result = 0;
				return true;
			}
			return double.TryParse (text, out result);
		} //TryParse
	}	
}
