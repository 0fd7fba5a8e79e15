// Stand-in for the maker's instrument framework (Agilent.TMFramework.DataAnalysis): its signal
// processing, handed on to MathNet.Numerics.
using MathNet.Numerics.IntegralTransforms;

namespace Agilent.TMFramework.DataAnalysis
{
	public class Dsp
	{
		/// <summary>
		/// Inverse DFT of any length, scaled by 1/N.
		/// </summary>
		public static Complex[] IFFT(Complex[] spectrum)
		{
			System.Numerics.Complex[] x = ToNumerics(spectrum);
			Fourier.Inverse(x, FourierOptions.AsymmetricScaling);
			Complex[] wave = new Complex[x.Length];
			for (int i = 0; i < x.Length; i++)
			{
				wave[i] = new Complex(x[i].Real, x[i].Imaginary);
			}
			return wave;
		}

		internal static System.Numerics.Complex[] ToNumerics(Complex[] values)
		{
			System.Numerics.Complex[] x = new System.Numerics.Complex[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				x[i] = new System.Numerics.Complex(values[i].Real, values[i].Imaginary);
			}
			return x;
		}
	}
}
