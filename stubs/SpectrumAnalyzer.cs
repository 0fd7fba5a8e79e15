// Stand-in for the maker's hardware driver library (Agilent.SYVOTOR.Hardware) and for the
// analyzer itself: one simulated spectrum analyzer at GPIB0::18::INSTR, fed by the cable from
// SignalGenerator.Bench and taking its 10 MHz reference from it.
using System;
using System.Collections;

namespace Agilent.SYVOTOR.Hardware
{
	public class SpectrumAnalyzer : BenchInstrument
	{
		public delegate string ValidateSupportDelegate(SpectrumAnalyzer sa);

		public enum MarkerModeType {Normal}
		public enum MarkerFunctionType {Position}

		public static readonly SpectrumAnalyzer Bench = new SpectrumAnalyzer();

		/// <summary>
		/// Noise floor of the simulated analyzer, in dBm/Hz.
		/// </summary>
		private const double noiseDensity = -150;

		private Settings settings = new Settings();
		private Hashtable states = new Hashtable();
		private double[] traceFrequencies = new double[0];
		private double[] tracePowers = new double[0];

		private SpectrumAnalyzer() : base("GPIB0::18::INSTR", "PSA", "A.04.05", "SIM0018", true)
		{
		}

		public static SpectrumAnalyzer Connect(string address, ValidateSupportDelegate validateSupport, bool nullIfAbsent)
		{
			if (!Bench.Reached(address, nullIfAbsent)) return null;
			if (validateSupport != null) Refuse(validateSupport(Bench));
			return Bench;
		}

		public static bool IsPSA(string model)
		{
			return model != null && model.StartsWith("PSA");
		}

		public double FrequencyMax
		{
			get {return 26.5e9;}
		}

		public double CenterFrequency
		{
			get {return settings.CenterFrequency;}
			set {settings.CenterFrequency = value;}
		}

		public double Span
		{
			get {return settings.Span;}
			set {settings.Span = value;}
		}

		public double RBW
		{
			get {return settings.RBW;}
			set {settings.RBW = value;}
		}

		public double VBW
		{
			get {return settings.VBW;}
			set {settings.VBW = value;}
		}

		public double SweepTime
		{
			get {return settings.SweepTime;}
			set {settings.SweepTime = value;}
		}

		public bool ContinuousSweepEnabled
		{
			get {return settings.ContinuousSweepEnabled;}
			set {settings.ContinuousSweepEnabled = value;}
		}

		public bool AutoAlignEnabled
		{
			get {return settings.AutoAlignEnabled;}
			set {settings.AutoAlignEnabled = value;}
		}

		public int Averages
		{
			get {return settings.Averages;}
			set {settings.Averages = value;}
		}

		public double ReferenceLevel
		{
			get {return settings.ReferenceLevel;}
			set {settings.ReferenceLevel = value;}
		}

		public double Attenuation
		{
			get {return settings.Attenuation;}
			set {settings.Attenuation = value;}
		}

		public MarkerModeType MarkerMode
		{
			get {return settings.MarkerMode;}
			set {settings.MarkerMode = value;}
		}

		public MarkerFunctionType MarkerFunction
		{
			get {return settings.MarkerFunction;}
			set {settings.MarkerFunction = value;}
		}

		public double MarkerPosition
		{
			get {return settings.MarkerPosition;}
			set {settings.MarkerPosition = value;}
		}

		public void Preset()
		{
			settings = new Settings();
		}

		public void SaveState(string name)
		{
			states[name] = settings.Copy();
		}

		public void LoadState(string name)
		{
			settings = ((Settings) states[name]).Copy();
		}

		public void DeleteState(string name)
		{
			states.Remove(name);
		}

		/// <summary>
		/// Takes what the cable carries now as the trace.
		/// </summary>
		public void Sweep()
		{
			SignalGenerator.Bench.Output(out traceFrequencies, out tracePowers);
		}

		/// <summary>
		/// Puts the marker on the trace's strongest line within the span.
		/// </summary>
		public void MarkerPeakSearch()
		{
			double strongest = 0;
			settings.MarkerPosition = settings.CenterFrequency;
			for (int i = 0; i < traceFrequencies.Length; i++)
			{
				if (Math.Abs(traceFrequencies[i] - settings.CenterFrequency) <= settings.Span/2 && tracePowers[i] > strongest)
				{
					strongest = tracePowers[i];
					settings.MarkerPosition = traceFrequencies[i];
				}
			}
		}

		/// <summary>
		/// The level in dBm at the marker (at the center frequency in zero span): the trace's
		/// lines within RBW/2 of it and the noise floor over RBW.
		/// </summary>
		public double MarkerValue
		{
			get
			{
				double f = (settings.Span == 0) ? settings.CenterFrequency : settings.MarkerPosition;
				double power = Math.Pow(10, noiseDensity/10)*settings.RBW;
				for (int i = 0; i < traceFrequencies.Length; i++)
				{
					if (Math.Abs(traceFrequencies[i] - f) <= settings.RBW/2) power += tracePowers[i];
				}
				return 10*Math.Log10(power);
			}
		}

		/// <summary>
		/// The settings that Preset, SaveState and LoadState act on, at their power-on values.
		/// </summary>
		private class Settings
		{
			public double CenterFrequency = 13.25e9;
			public double Span = 26.5e9;
			public double RBW = 3e6;
			public double VBW = 3e6;
			public double SweepTime = 0.1;
			public bool ContinuousSweepEnabled = true;
			public bool AutoAlignEnabled = true;
			public int Averages = 0;
			public double ReferenceLevel = 0;
			public double Attenuation = 10;
			public MarkerModeType MarkerMode = MarkerModeType.Normal;
			public MarkerFunctionType MarkerFunction = MarkerFunctionType.Position;
			public double MarkerPosition = 13.25e9;

			public Settings Copy()
			{
				return (Settings) MemberwiseClone();
			}
		}
	}
}
