// Stand-in for the maker's instrument framework (Agilent.TMFramework): its complex number, with
// only the members that the module calls.
using System;

namespace Agilent.TMFramework
{
	public struct Complex
	{
		private double re;
		private double im;

		internal Complex(double real, double imaginary)
		{
			re = real;
			im = imaginary;
		}

		public double Real
		{
			get {return re;}
		}

		public double Imaginary
		{
			get {return im;}
		}

		public static Complex FromPolarComplex(double magnitude, double phase)
		{
			return new Complex(magnitude*Math.Cos(phase), magnitude*Math.Sin(phase));
		}

		public double GetMagnitude()
		{
			return Math.Sqrt(re*re + im*im);
		}

		public double GetPhase()
		{
			return Math.Atan2(im, re);
		}

		public static Complex operator +(Complex a, Complex b)
		{
			return new Complex(a.re + b.re, a.im + b.im);
		}
	}
}
