/*
 * Computes a centered moving average whose window shrinks at both ends. It keeps one running sum,
 * adding each value that enters the window and removing each value that leaves.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Common
{
	public class Numerics
	{
		public Numerics()
		{
		}

      public static List<double> MovingAverage(List<double> values, int window_size)
      {
         // An even window has no center, so it is widened by one; for example, 4 becomes 5.
         if ((window_size % 2) == 0)
         {
            ++window_size;
         }
         if (window_size < 1)
         {
            throw new ArgumentException("The window size must be at least 2. It is set to '" + window_size + "'.");
         }
         if (values.Count < window_size)
         {
            throw new ArgumentException("The values array must contains at least as many elements as the window size (is '" + values.Count + "', should be at least '" + window_size + "')!");
         }
         List<double> new_values = new List<double>(values.Count);
         int half_window_size = (window_size-1)/2;
         double sum = values.Take(half_window_size).Sum();
         // upper_handling counts window slots that fall outside the list at either end, so the
         // divisor is the number of values actually summed.
         int upper_handling = half_window_size;
         for (int i = 0; i < values.Count; ++i)
         {
            if (i+half_window_size < values.Count)
            {
               sum += values[i+half_window_size];
            }
            else
            {
               ++upper_handling;
            }

            // Example with [1,2,3,4,5] and window 3: the outputs are 1.5, 2, 3, 4 and 4.5, and the
            // two ends average only two values each.
            new_values.Add(sum / (window_size-upper_handling));

            if (i-half_window_size >= 0)
            {
               sum -= values[i-half_window_size];
            }
            else
            {
               --upper_handling;
            }
         }
         return new_values;
      }
	}
}
