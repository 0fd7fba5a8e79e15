namespace Agilent.SYVOTOR.NPR
{
	/// <summary>
	/// Encapsulates a set of frequency-power pairs collected during the application of noise power ratio
	/// calibration corrections or verification. Clients can iterate through the results by examining the
	/// Count and GetFrequency &amp; GetPower methods. 
	/// </summary>
	public class TallalorNPRPerformance
	{
		bool succeeded = false;
		
		double[] f = null;
		double[] p = null;
		
		/// <summary>
		/// Frequencies use half the spacing per offset unit, matching the Corrections class: offset
		/// 3 with 1 kHz spacing gives 1.5 kHz.
		/// </summary>
		internal TallalorNPRPerformance(CancelTone[] cancelTones, double spacing)
		{
			int n = cancelTones.Length;
			f = new double[n];
			p = new double[n];
			for (int i=0; i<n; i++)
			{
				f[i] = cancelTones[i].Offset * spacing / 2;
				// Powers are levels relative to the reference tone in dB, taken at the last full
				// measurement.
				p[i] = cancelTones[i].LevelMeasured;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether or not the signal has conformed to the specified
		/// signal carrier suppression level. This property is Read/Write to enable Jscript clients
		/// to return results as if they came directly from Apply/Verify.
		/// </summary>
		public bool Succeeded
		{
			get {return succeeded;}
			set {succeeded = value;}
		}

		/// <summary>
		/// Gets the number of frequency-power pairs that were measured
		/// </summary>
		public int Count
		{
			get {return f.Length;}
		}
		
		/// <summary>
		/// Gets the frequency (in Hz) of the ith component of the noise and tone signal 
		/// </summary>
		/// <param name="i">The ith component</param>
		/// <returns>The frequency (in Hz)</returns>
		public double GetFrequency(int i)
		{
			return f[i];
		}

		/// <summary>
		/// Gets the power at the ith component of the noise and tone signal 
		/// </summary>
		/// <param name="i">The ith component</param>
		/// <returns>The power</returns>
		public double GetPower(int i)
		{
			return p[i];
		}

	}
}
