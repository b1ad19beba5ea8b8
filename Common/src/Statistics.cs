/*
 * Descriptive statistics over lists of doubles: a Pearson correlation built on a population
 * standard deviation, a median, and the standard normal cumulative distribution. Stdev divides by
 * the count, not by count minus one, and Correlation divides its covariance sum by the count to
 * match.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Common
{
	public class Statistics
	{
		public Statistics()
		{
		}

      public static double Correlation(List<double> values1, List<double> values2)
      {
         if (values1.Count != values2.Count)
         {
            throw new ArgumentException(string.Format("Cannot calculate the correlation of vectors with differing length ({0} and {1}).", values1.Count, values2.Count));
         }

         double mean1 = values1.Average();
         double mean2 = values2.Average();
         double sum   = 0;
         for (int i = 0; i < values1.Count; ++i)
         { 
            sum += (values1[i] - mean1) * (values2[i] - mean2);
         }
         // Dividing the covariance over n by both population deviations gives the Pearson
         // coefficient.
         return sum/values1.Count / Statistics.Stdev(values1, mean1) / Statistics.Stdev(values2, mean2);
      }

      public static double Stdev(List<double> values)
      {
         return Statistics.Stdev(values, values.Average());
      }

      public static double Stdev(List<double> values, double mean)
      {
         double ret = 0;
         foreach (double number in values)
         {
            ret += (number - mean) * (number - mean);
         }
         // Population deviation: for example, [2,4] with mean 3 gives sqrt((1+1)/2) = 1.
         return Math.Sqrt( ret/values.Count );
      }

      public static double Median(List<double> numbers)
      {
         // The query is deferred, so each Count and ElementAt call below re-runs the sort over
         // numbers.
         var sortedList = from number in numbers
                           orderby number
                           select number;
 
         int count = sortedList.Count();
         // For example, [3,1,2,4] sorts to 1,2,3,4 and yields (3+2)/2 = 2.5, while [5,1,3] yields
         // 3.
         if (count % 2 == 0)
         {
            // count is even, need to get the middle two elements, add them together, then divide by 2
            return (sortedList.ElementAt((count / 2)) + sortedList.ElementAt((count / 2) - 1)) / 2;
         }
         else
         {
            return sortedList.ElementAt(count / 2);
         }
      }

      public static double Phi(double z)
      {
         double a1 =  0.254829592;
         double a2 = -0.284496736;
         double a3 =  1.421413741;
         double a4 = -1.453152027;
         double a5 =  1.061405429;
         double p  =  0.3275911;
         
         // Save the sign of z
         double sign = 1d;
         if (z < 0)
         {
            sign = -1;
         }
         // The polynomial approximates erf of |z|/sqrt(2), and the saved sign mirrors the result
         // using Phi(-z) = 1 - Phi(z). At z = 0, t is 1 and the coefficients sum to about 1, so y
         // is near 0 and Phi is about 0.5.
         z = Math.Abs(z) / Math.Sqrt(2.0);
      
         // A&S formula 7.1.26
         double t = 1.0/(1.0 + p*z);
         double y = 1.0 - (((((a5*t + a4)*t) + a3)*t + a2)*t + a1)*t*Math.Exp(-z*z);
      
         return 0.5*(1.0 + sign * y);
      } 
	}
}
