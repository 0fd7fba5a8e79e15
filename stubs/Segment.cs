// Stand-in for the maker's hardware driver library (Agilent.SYVOTOR.Hardware): an ARB waveform
// segment of I/Q samples, with the settings the module gives it.
using System;
using Agilent.TMFramework;

namespace Agilent.SYVOTOR.Hardware
{
	public class Segment
	{
		public readonly string Name;
		public int Option;
		public double SamplingRate;
		public double ModFilter;
		public double ModAttenuation;
		public double RuntimeScaling;

		internal Complex[] samples;

		public Segment(string name, long length)
		{
			Name = name;
			samples = new Complex[length];
		}

		public Complex this[long index]
		{
			get {return samples[index];}
			set {samples[index] = value;}
		}

		/// <summary>
		/// Scales all samples so that the largest magnitude is peak.
		/// </summary>
		public void Scale(double peak)
		{
			double largest = 0;
			foreach (Complex c in samples)
			{
				largest = Math.Max(largest, c.GetMagnitude());
			}
			if (largest == 0) return;
			for (long i = 0; i < samples.Length; i++)
			{
				samples[i] = Complex.FromPolarComplex(samples[i].GetMagnitude()*peak/largest, samples[i].GetPhase());
			}
		}
	}
}
