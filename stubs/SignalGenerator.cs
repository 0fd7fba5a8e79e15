// Stand-in for the maker's hardware driver library (Agilent.SYVOTOR.Hardware) and for the
// generator itself: one simulated vector signal generator at GPIB0::19::INSTR, its RF output
// cabled at 0 dB to SpectrumAnalyzer.Bench. It has the ARB (option 601) and not the licence
// (option 421); only a test's own call may give it that.
using System;
using System.Collections;
using MathNet.Numerics.IntegralTransforms;
using Agilent.TMFramework.DataAnalysis;

namespace Agilent.SYVOTOR.Hardware
{
	public class SignalGenerator : BenchInstrument
	{
		public delegate string ValidateSupportDelegate(SignalGenerator sg);

		public static readonly SignalGenerator Bench = new SignalGenerator();

		/// <summary>
		/// Option codes, comma-separated.
		/// </summary>
		public string Options = "601";

		/// <summary>
		/// A plain value: the bench has no mixer.
		/// </summary>
		public double FrequencyShift = 0;

		private Settings settings = new Settings();
		private Hashtable states = new Hashtable();
		private Hashtable arbMemory = new Hashtable();
		private bool calibrated = false;

		private SignalGenerator() : base("GPIB0::19::INSTR", "EVSGC", "C.03.20", "SIM0019", false)
		{
		}

		public static SignalGenerator Connect(string address, ValidateSupportDelegate validateSupport, bool nullIfAbsent)
		{
			if (!Bench.Reached(address, nullIfAbsent)) return null;
			if (validateSupport != null) Refuse(validateSupport(Bench));
			return Bench;
		}

		public bool IsPVSGC()
		{
			return Model.StartsWith("PVSGC");
		}

		public bool IsEVSGC()
		{
			return Model.StartsWith("EVSGC");
		}

		public bool HasArb()
		{
			return HasOption("601") || HasOption("602");
		}

		public bool HasOption(string code)
		{
			return Array.IndexOf(Options.Split(','), code) >= 0;
		}

		public double RFFrequencyMax
		{
			get {return 6e9;}
		}

		public double IQBandwidthMax
		{
			get {return 80e6;}
		}

		public double RFFrequency
		{
			get {return settings.RFFrequency;}
			set {settings.RFFrequency = value;}
		}

		public double RFPower
		{
			get {return settings.RFPower;}
			set {settings.RFPower = value;}
		}

		public bool RFOutputEnabled
		{
			get {return settings.RFOutputEnabled;}
			set {settings.RFOutputEnabled = value;}
		}

		public bool ArbEnabled
		{
			get {return settings.ArbEnabled;}
			set {settings.ArbEnabled = value;}
		}

		public bool AlcEnabled
		{
			get {return settings.AlcEnabled;}
			set {settings.AlcEnabled = value;}
		}

		public double IQAttenuator
		{
			get {return settings.IQAttenuator;}
			set {settings.IQAttenuator = value;}
		}

		/// <summary>
		/// The segment the ARB plays, or null.
		/// </summary>
		public Segment PlayingSegment
		{
			get {return settings.Playing;}
		}

		public void Preset()
		{
			settings = new Settings();
		}

		public void SaveState(int register, int sequence)
		{
			states[register + "," + sequence] = settings.Copy();
		}

		public void LoadState(int register, int sequence)
		{
			settings = ((Settings) states[register + "," + sequence]).Copy();
		}

		public void DeleteState(int register, int sequence)
		{
			states.Remove(register + "," + sequence);
		}

		/// <summary>
		/// Keeps the segment in ARB memory by name.
		/// </summary>
		public void Download(Segment segment)
		{
			arbMemory[segment.Name] = segment;
		}

		/// <summary>
		/// Plays the segment of that name from ARB memory and turns the ARB on.
		/// </summary>
		public void Play(Segment segment)
		{
			if (!arbMemory.ContainsKey(segment.Name))
			{
				throw new ApplicationException("Segment " + segment.Name + " is not in ARB memory");
			}
			settings.Playing = (Segment) arbMemory[segment.Name];
			settings.ArbEnabled = true;
		}

		public void Calibrate(SpectrumAnalyzer sa)
		{
			calibrated = true;
		}

		public void ClearCalibration()
		{
			calibrated = false;
		}

		/// <summary>
		/// The simulated generator is flat: once calibrated, the segment is left as it is.
		/// </summary>
		public void CorrectRFFlatness(Segment segment)
		{
			RequireCalibration();
		}

		/// <summary>
		/// The simulated generator is balanced: once calibrated, the segment is left as it is.
		/// </summary>
		public void CorrectIQImbalance(Segment segment)
		{
			RequireCalibration();
		}

		/// <summary>
		/// What the cable carries now, as lines of frequency (Hz) and power (mW).
		/// </summary>
		internal void Output(out double[] frequencies, out double[] powers)
		{
			if (!settings.RFOutputEnabled)
			{
				frequencies = new double[0];
				powers = new double[0];
				return;
			}
			double total = Math.Pow(10, settings.RFPower/10);
			if (!settings.ArbEnabled)
			{
				frequencies = new double[] {settings.RFFrequency};
				powers = new double[] {total};
				return;
			}

			// LO feedthrough is added to every sample, 40 dB under the waveform's RMS level at
			// a phase of 1 rad.
			System.Numerics.Complex[] x = Dsp.ToNumerics(settings.Playing.samples);
			int n = x.Length;
			double sum = 0;
			for (int i = 0; i < n; i++)
			{
				sum += x[i].Magnitude*x[i].Magnitude;
			}
			System.Numerics.Complex lo = System.Numerics.Complex.FromPolarCoordinates(0.01*Math.Sqrt(sum/n), 1.0);
			for (int i = 0; i < n; i++)
			{
				x[i] += lo;
			}
			Fourier.Forward(x, FourierOptions.AsymmetricScaling);

			double energy = 0;
			for (int i = 0; i < n; i++)
			{
				energy += x[i].Magnitude*x[i].Magnitude;
			}
			frequencies = new double[n];
			powers = new double[n];
			for (int i = 0; i < n; i++)
			{
				int bin = (i < (n + 1)/2) ? i : i - n;
				frequencies[i] = settings.RFFrequency + bin*settings.Playing.SamplingRate/n;
				powers[i] = total*x[i].Magnitude*x[i].Magnitude/energy;
			}
		}

		private void RequireCalibration()
		{
			if (!calibrated) throw new ApplicationException("Signal Generator is not calibrated");
		}

		/// <summary>
		/// The settings that Preset, SaveState and LoadState act on, at their power-on values.
		/// </summary>
		private class Settings
		{
			public double RFFrequency = 6e9;
			public double RFPower = -135;
			public bool RFOutputEnabled = false;
			public bool ArbEnabled = false;
			public bool AlcEnabled = true;
			public double IQAttenuator = 0;
			public Segment Playing = null;

			public Settings Copy()
			{
				return (Settings) MemberwiseClone();
			}
		}
	}
}
