/*
 * Forwards directly to DateTime.TryParse, which uses the current culture.
 */
using System;
namespace DraveLia
{
	public class MyDateTime
	{
		public static bool TryParse(string text, out DateTime result)
		{			
                return DateTime.TryParse(text, out result);			
		}
	}
}
