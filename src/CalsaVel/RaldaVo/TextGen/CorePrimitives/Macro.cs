/*
 * Static numeric helpers for clamping, epsilon comparisons, power-of-two alignment and
 * interpolation. It also defines a sentinel value that IsNaN treats like a real NaN.
 */
using System.Drawing;
using System.Collections;
using System.Collections.Generic;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	/// <summary>
	/// General purpose C# functions, to eliminate many files with just one or two
	/// and put them all belong to this common place for all to code to use.
	/// </summary>
	public class Macro
	{
		/// <summary>
		/// IsNaN is true for a real NaN and for any value within 1e-7 of this constant.
		/// </summary>
		public const double FastNaN = -9.999999999999998e+14;
		public static bool IsNaN(double val)
		{
			return (IsWithinEpsilon(val, FastNaN, 0.0000001) || double.IsNaN(val));
		}

		/// <summary>
		/// The min test runs first. A NaN val passes through unchanged because both comparisons are
		/// false.
		/// </summary>
		public static double bound(double val, double min, double max)
		{
			if (val < min)
			{
				val = min;
			}
			else if (val > max)
			{
				val = max;
			}
			return val;
		}

		public static float bound(float val, float min, float max)
		{
			if (val < min)
			{
				val = min;
			}
			else if (val > max)
			{
				val = max;
			}
			return val;
		}

		public static int bound(int val, int min, int max)
		{
			if (val < min)
			{
				val = min;
			}
			else if (val > max)
			{
				val = max;
			}
			return val;
		}

		/// <summary>
		/// Both bounds are inclusive, so an epsilon of 0 still matches an exact value.
		/// </summary>
		public static bool IsWithinEpsilon(double val, double target, double epsilon)
		{
			return ((val >= target - epsilon) && (val <= target + epsilon));
		}

		public static bool IsOutsideEpsilon(double val, double target, double epsilon)
		{
			return ((val < target - epsilon) || (val > target + epsilon));
		}

		/// <summary>
		/// The alignment must be a power of two, and the value is rounded up to it: alignPow2(13,
		/// 8) = (13+7) &amp; ~7 = 16.
		/// </summary>
		public static int alignPow2(int val, int alignment)
		{
			int epsilon = alignment - 1;
			return (val + epsilon) & (~epsilon);
		}

		public static double Lerp(double from, double to, double t)
		{
			return from + (to - from)*t;
		}

		public static float Lerp(float from, float to, float t)
		{
			return from + (to - from)*t;
		}

		/// <summary>
		/// A cubic ease with zero slope at both ends: t=0 gives from, t=1 gives to, and t=0.5 gives
		/// (0.25-0.75+1) = 0.5 of each.
		/// </summary>
		public static double SmoothInterpolation(double from, double to, double t)
		{
			double t2 = t*t*3;
			double t3 = t*t*t*2;
			return (t3 - t2 + 1)*from + (-t3 + t2)*to;
		}

		/// <summary>
		/// Each edge is interpolated separately, and the width and height are rebuilt from the
		/// interpolated edges.
		/// </summary>
		public static RectangleF Lerp(RectangleF from, RectangleF to, double t)
		{
			float top = Lerp(from.Top, to.Top, (float) t);
			float right = Lerp(from.Right, to.Right, (float) t);
			float bottom = Lerp(from.Bottom, to.Bottom, (float) t);
			float left = Lerp(from.Left, to.Left, (float) t);
			return new RectangleF(left, top, right-left, bottom-top);
		}
		public static int FindIndexOf(IList<double> values, double key, double epsilon)
		{
			for (int ix = 0; ix < values.Count; ++ix)
			{
				if (IsWithinEpsilon(key, values[ix], epsilon))
					return ix;
			}
			return -1;
		}
	}
}
