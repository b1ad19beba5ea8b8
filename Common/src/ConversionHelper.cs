/*
 * Reports whether a string parses as an Int32 or a float using TryParse, discarding the parsed
 * value; parsing follows the current thread's culture.
 */
using System;

namespace Common
{
	public static class ConversionHelper
	{
      public static bool StringRepresentsInteger(string str)
      {
         int number;
         if (!Int32.TryParse(str, out number))
         {
            return false;
         }
         return true;
      }

      public static bool StringRepresentsFloat(string str)
      {
         float number;
         if (!float.TryParse(str, out number))
         {
            return false;
         }
         return true;
      }
	}
}
