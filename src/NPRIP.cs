using System;

namespace Agilent.SYVOTOR.NPR
{
	/// <summary>
	/// Probe arithmetic of the Apply loop. Levels are dB relative to a signal tone. A cancel tone
	/// meets an unknown residual R at its offset, and with the correction at power P and phase phi
	/// the analyzer reads 10*log10|R + a*e^(j*phi)|^2, a = 10^(P/20). L0 is the level without
	/// correction, L1 with probe 1, L2 with probe 2 and Lc with the cancel phase.
	/// </summary>
	internal class NPRIP
	{
		/// <summary>
		/// Probe 1 is as strong as the residual.
		/// </summary>
		public static double CalculateProbe1Power(double level0)
		{
			return level0;
		}

		public static double CalculateProbe1Phase(double level0)
		{
			return 0.0;
		}

		/// <summary>
		/// The phase that cancels R where the phase of R is positive.
		/// </summary>
		public static double CalculateProbe2Phase(double level0, double level1)
		{
			return Math.PI + Alpha(level0, level1);
		}

		/// <summary>
		/// The phase that cancels R where the phase of R is negative.
		/// </summary>
		public static double CalculateCancelPhase(double level0, double level1)
		{
			return Math.PI - Alpha(level0, level1);
		}

		/// <summary>
		/// The phase opposite R.
		/// </summary>
		public static double CalculateFinalPhase(double level0, double level1, double level2, double levelCancel)
		{
			double x, y;
			Residual(level0, level1, level2, levelCancel, out x, out y);
			return Math.Atan2(-y, -x);
		}

		/// <summary>
		/// The level that the final phase leaves; the floor of 1e-300 keeps Log10 finite, as in
		/// LinearSubtract.
		/// </summary>
		public static double CalculateFinalPower(double level0, double level1, double level2, double levelCancel)
		{
			double x, y;
			Residual(level0, level1, level2, levelCancel, out x, out y);
			double d = Math.Sqrt(x*x + y*y) - Math.Sqrt(Linear(level0));
			double z = d*d;
			if (z<1.0e-300) z = 1.0e-300;
			return 10*Math.Log10(z);
		}

		/// <summary>
		/// The magnitude of the phase of R: |R + a|^2 = 2*m0*(1 + cos(alpha)) with a = |R|.
		/// </summary>
		private static double Alpha(double level0, double level1)
		{
			double c = Linear(level1)/(2*Linear(level0)) - 1;
			return Math.Acos(Math.Max(-1.0, Math.Min(1.0, c)));
		}

		/// <summary>
		/// The real part x and imaginary part y of R, from the four readings.
		/// </summary>
		private static void Residual(double level0, double level1, double level2, double levelCancel, out double x, out double y)
		{
			double m0 = Linear(level0);
			double a = Math.Sqrt(m0);
			x = (Linear(level1) - 2*m0)/(2*a);
			double s = Math.Sin(Alpha(level0, level1));
			y = (s == 0) ? 0 : (Linear(levelCancel) - Linear(level2))/(4*a*s);
		}

		private static double Linear(double level)
		{
			return Math.Pow(10, 0.1*level);
		}
	}
}
