/*
 * Thin wrappers over Int32.TryParse and float.TryParse that return success as a bool and the
 * parsed value through an out parameter; MyFloat answers an exact "0" itself without calling the
 * library parser.
 */
using System;
using System.Globalization;

namespace CommsLibrary
{
    public class MyInt32
    {
        public static bool TryParse(string text, out int result)
        {
            return Int32.TryParse(text, out result);
        }
        /// <summary>
        /// Unlike the two-argument form, which uses the current culture, this lets callers choose
        /// the number style and culture.
        /// </summary>
        public static bool TryParse(string text, NumberStyles numberStyle, CultureInfo cultureInfo, out int result)
        {
            return Int32.TryParse(text, numberStyle, cultureInfo, out result);
        }
    }

    public class MyFloat
    {
        /// <summary>
        /// "0" is handled before float.TryParse. On failure, TryParse sets the result to 0.
        /// </summary>
        public static bool TryParse(string text, out float result)
        {
            // Only the exact text "0" takes this path, so "0.0" or " 0" still go to
            // float.TryParse.
            if (text == "0")
            {
                result = 0;
                return true;
            }
            else
            {
                return float.TryParse(text, out result);
            }
        }
    }
}
