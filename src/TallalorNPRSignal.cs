/*
 * Holds the settings of a comb-of-tones noise signal and turns them into an ARB waveform for a
 * signal generator. Each numeric setter clears the project's correction data, rounds and clamps
 * the value, stores the clamped value and only then throws if it clipped. GetSignalTones places
 * tones at even offsets from -(ToneCount-1) to ToneCount-1, drops those IsNotched flags and gives
 * each a phase by mode. BuildSegment, PeakToAverageRatio and ComputeCCDF each put these tones into
 * a complex spectrum, with negative offsets wrapped to the array end, and take an inverse FFT.
 * DownloadAndPlay connects, runs SelfTest, validates corrections, sets frequency and power, and
 * then downloads and plays the segment.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Agilent.SYVOTOR.Hardware;
using Agilent.TMFramework;
using Agilent.TMFramework.DataAnalysis;

namespace Agilent.SYVOTOR.NPR
{
	#region TallalorNPRSignal
	/// <summary>
	/// This class encapsulates the definition and generation of an NPR-style noise signal.  
	/// This signal comprises a comb of equally-spaced CW tones spanning a band of spectrum centered at the specified carrier frequency.
	/// The CW tones are evenly spaced by ToneSpacing over a frequency range spanned by ToneCount tones.
	/// A notch of notchless can be defined within this population of tones.
	/// Phase distribution of the tones is defined by the selected mode and it's corresponding properies.  It can be constant, random, or parabolic.
	/// The proper noise bandwidth for the demodulator to use is determined by the ToneCount and ToneSpacing.
	/// </summary>
	public class TallalorNPRSignal
	{
		/// <summary>
		/// SetDefaults writes the fields directly, so construction neither clamps values nor clears
		/// correction data.
		/// </summary>
		internal TallalorNPRSignal(TallalorNPRProject project)
		{
			this.project = project;
			SetDefaults();
		}

		/// <summary>
		/// Download and play the NPR signal.
		/// </summary>
		public void DownloadAndPlay()
		{
			SignalGenerator sg = null;
			// Any connection exception and a null connection both end in the same generator
			// exception, so callers handle one failure type.
			try {
				sg = SignalGenerator.Connect(project.SignalGenerator.Address, null, false);
			} catch {
				throw new TallalorNPRSignalGeneratorException("Unable to connect to Signal Generator");				
			}
			if (sg == null) throw new TallalorNPRSignalGeneratorException("Unable to connect to Signal Generator");
			// With a null analyzer, SelfTest skips every analyzer check and tests only generator
			// support, frequency, IQ bandwidth and the sample-clock ratio.
			SelfTest(sg, null);
			project.Corrections.ValidateCorrection(sg);
			sg.RFFrequency = Frequency;
			sg.RFPower = Amplitude;
			PlayCurrentSignal(sg);
			// RF output is turned on only after the segment has been downloaded and started.
			sg.RFOutputEnabled = true;
			sg.GoToLocal();
		}

		/// <summary>
		/// Compute and return the complementary cumulative distribution function that represents this signal.
		/// </summary>
		public double[] ComputeCCDF(double increment)
		{
			// The FFT length starts at twice the tone count and is doubled until it is at least
			// 32768. With 801 tones that gives 51264 points.
			int length = 2*ToneCount;
		
			while (length < (1<<15)) length<<=1;

			// Bins are indexed as an FFT orders them: a tone at a negative offset goes to length
			// plus that offset.
			Complex[] csd = new Complex[length];

			foreach (SignalTone signalTone in GetSignalTones()) {
				long index = signalTone.Offset;
				if (index < 0) index += length;
				csd[index] = signalTone.ComplexValue;
			}
			Complex[] wave = Dsp.IFFT(csd);
			// Each large array is dropped once it has been used, so fewer big buffers stay
			// reachable at the same time.
			csd = null;

			double[] samplePower = new double[length];
			double total = 0;
			for (int j = 0; j < length; j++) {
				double re = wave[j].Real;
				double im = wave[j].Imaginary;
				samplePower[j] = re*re + im*im;
				total += samplePower[j];
			}
			wave = null;

			// Samples below the mean power are only counted, not stored, because the CCDF here
			// starts at 0 dB above average.
			double average = total/length;
			long count = 0;
			ArrayList levels = new ArrayList(length);

			for (int j = 0; j < length; j++) {
				double v = samplePower[j];
				if (v >= average) {
					// Level in dB relative to the mean; a sample at four times the mean gives
					// about 6.02 dB.
					levels.Add(10*Math.Log10(v/average));
				} else {
					count++;
				}
			}
			samplePower = null;

			double[] sortedLevels = (double[]) levels.ToArray(typeof(double));
			
			levels = null;
			Array.Sort(sortedLevels);
			// The enumerator starts on the smallest level and only moves forward as the threshold
			// rises.
			IEnumerator e = sortedLevels.GetEnumerator();
			e.MoveNext();

			// One entry per increment from 0 to 15 dB inclusive; an increment of 0.5 gives 31
			// entries.
			double[] ccdf = new double[1+(int) (15/increment)];

			for (int j = 0; j < ccdf.Length; j++) {
				// Once every sample has been counted, the remaining entries stay 0. This also
				// stops the loop from reading Current after the enumerator has passed the last
				// level.
				if (count >= length) break;


				double z = j*increment;
				// Each level below the threshold is moved into count, so count holds the samples
				// below j*increment dB. Entry 0 is therefore the fraction of samples at or above
				// the mean.
				while ((double) e.Current < z) {
					count++;
					if (!e.MoveNext()) break;
				}

				ccdf[j] = (double) (length-count)/length;
			}

			return ccdf;
		}

		#region Public params

		public int ToneCount {
			get { return toneCount; }
			set {
				project.Corrections.ClearCorrectionData();
				// Even values are raised by one and odd values are kept: 100 gives 101, and 101
				// stays 101. An odd count gives a middle tone at offset 0.
				int v = (2*(value/2))+1; // Odd value
				ArgumentOutOfRangeException ae = null;
			
				// The clamped value is stored before the throw, so a caller that catches the
				// exception keeps the limit. The exception reports the value that was passed in.
				if (v < 65) {
					toneCount = 65;
					ae = new ArgumentOutOfRangeException("ToneCount", value, clippedToLowerLimit);
				} else if (v > 100001) {
					toneCount = 100001;
					ae = new ArgumentOutOfRangeException("ToneCount", value, clippedToUpperLimit);
				} else {
					toneCount = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double ToneSpacing {
			get { return toneSpacing; }
			set {
				project.Corrections.ClearCorrectionData();
				// Rounded to 0.01 Hz and kept within 50 Hz to 200 kHz.
				double v = Math.Round(value, 2);
				ArgumentOutOfRangeException ae = null;

				if (v < 50.0) {
					toneSpacing = 50.0;
					ae = new ArgumentOutOfRangeException("ToneSpacing", value, clippedToLowerLimit);
				} else if (v > 200000.0) {
					toneSpacing = 200000.0;
					ae = new ArgumentOutOfRangeException("ToneSpacing", value, clippedToUpperLimit);
				} else {
					toneSpacing = v;
				}
				if (ae != null) throw ae;
			} 
		}

		public double NoiseBandwidth {
			// Span between the outermost tones; the defaults of 801 tones at 100 kHz give 80 MHz.
			get { return (ToneCount-1) * ToneSpacing; }
		}

		public PhaseDistributionMode PhaseDistribution {
			get { return this.phaseDistribution; }
			set {
				project.Corrections.ClearCorrectionData();
				this.phaseDistribution = value;
			}
		}
		
		public int PhaseSeed {
			get { return phaseSeed; }
			set {
				project.Corrections.ClearCorrectionData();
				ArgumentOutOfRangeException ae = null;

				// Negative seeds are clipped to 0.
				if (value < 0) {
					phaseSeed = 0;
					ae = new ArgumentOutOfRangeException("PhaseSeed", value, clippedToLowerLimit);
				} else if (value > int.MaxValue) {
					phaseSeed = int.MaxValue;
					ae = new ArgumentOutOfRangeException("PhaseSeed", value, clippedToUpperLimit);
				} else {
					phaseSeed = value;
				}
				if (ae != null) throw ae;
			}
		}


		public double ARBSampleClock {
			get { return arbSampleClock; }
			set {
				project.Corrections.ClearCorrectionData();
				// Rounded to whole hertz and kept within 100 kHz to 100 MHz. BuildSegment may
				// later lower this value to a multiple of ToneSpacing.
				double v = Math.Round(value, 0);
				ArgumentOutOfRangeException ae = null;

				if (v < 100000.0) {
					arbSampleClock = 100000.0;
					ae = new ArgumentOutOfRangeException("ARBSampleClock", value, clippedToLowerLimit);
				} else if (v > 1e8) {
					arbSampleClock = 1e8;
					ae = new ArgumentOutOfRangeException("ARBSampleClock", value, clippedToUpperLimit);
				} else {
					arbSampleClock = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double NotchWidth {
			get { return notchWidth; }
			set {
				project.Corrections.ClearCorrectionData();
				// Percentage of the tone span, rounded to 0.001. IsNotched uses
				// ToneCount*NotchWidth/100 as the half-width in offset units.
				double v = Math.Round(value, 3);
				Trace.WriteLine("Width = " + v);
				ArgumentOutOfRangeException ae = null;

				if (v < 0.001) {
					notchWidth = 0.001;
					ae = new ArgumentOutOfRangeException("NotchWidth", value, clippedToLowerLimit);
				} else if (v > 20.0) {
					notchWidth = 20.0;
					ae = new ArgumentOutOfRangeException("NotchWidth", value, clippedToUpperLimit);
				} else {
					notchWidth = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double NotchCenter {
			get { return notchCenter; }
			set {
				project.Corrections.ClearCorrectionData();
				// Percentage position; ±50 maps to offsets of about ±ToneCount, which is the band
				// edge.
				double v = Math.Round(value, 3);
				ArgumentOutOfRangeException ae = null;

				if (v < -50.0) {
					notchCenter = -50.0;
					ae = new ArgumentOutOfRangeException("NotchCenter", value, clippedToLowerLimit);
				} else if (v > 50.0) {
					notchCenter = 50.0;
					ae = new ArgumentOutOfRangeException("NotchCenter", value, clippedToUpperLimit);
				} else {
					notchCenter = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double Frequency {
			get { return frequency; }
			set {
				project.Corrections.ClearCorrectionData();
				// Rounded to whole hertz and kept within 100 MHz to 1 THz.
				double v = Math.Round(value, 0);
				ArgumentOutOfRangeException ae = null;

				if (v < 1e8) {
					frequency = 1e8;
					ae = new ArgumentOutOfRangeException("Frequency", value,clippedToLowerLimit);
				} else if (v > 1e12) {
					frequency = 1e12;
					ae = new ArgumentOutOfRangeException("Frequency", value,clippedToUpperLimit);
				} else {
					frequency = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double Amplitude {
			get { return amplitude; }
			set {
				project.Corrections.ClearCorrectionData();
				// Rounded to 0.01 and kept within -80 to 10. DownloadAndPlay passes it to the
				// generator's RFPower.
				double v = Math.Round(value, 2);
				ArgumentOutOfRangeException ae = null;

				if (v < -80.0) {
					amplitude = -80.0;
					ae = new ArgumentOutOfRangeException("Amplitude", value, clippedToLowerLimit);
				} else if (v > 10.0) {
					amplitude = 10.0;
					ae = new ArgumentOutOfRangeException("Amplitude", value, clippedToUpperLimit);
				} else {
					amplitude = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double FrequencyShift {
			get { return frequencyShift; }
			set {
				project.Corrections.ClearCorrectionData();
				// Offset added to Frequency when SelfTest checks the analyzer's range. It is
				// limited to ±100 GHz.
				double v = Math.Round(value, 0);
				ArgumentOutOfRangeException ae = null;

				if (v < -1e11) {
					frequencyShift = -1e11;
					ae = new ArgumentOutOfRangeException("FrequencyShift", value, clippedToLowerLimit);
				} else if (v > 1e11) {
					frequencyShift = 1e11;
					ae = new ArgumentOutOfRangeException("FrequencyShift", value, clippedToUpperLimit);
				} else {
					frequencyShift = v;
				}
				if (ae != null) throw ae;
			}
		}

		public double SignalPathGain {
			get { return signalPathGain; }
			set {
				project.Corrections.ClearCorrectionData();
				// Rounded to 0.01 and kept within ±50.
				double v = Math.Round(value, 2);
				ArgumentOutOfRangeException ae = null;
				
				if (v < -50.0) {
					signalPathGain = -50.0;
					ae = new ArgumentOutOfRangeException("SignalPathGain", value, clippedToLowerLimit);
				} else if (v > 50.0) {
					signalPathGain = 50.0;
					ae = new ArgumentOutOfRangeException("SignalPathGain", value, clippedToUpperLimit);
				} else {
					signalPathGain = v;
				}
				if (ae != null) throw ae;
			}
		}

		public string WaveformName {
			get { return waveformName; }
			set {
				// Unlike the other setters, this one does not clear correction data, and an
				// invalid name leaves the old name in place. Names must have 1 to 16 characters,
				// each a letter, a digit or one of . _ $ & # + - [ ].
				if (value.Length > 16) {
					throw new IncorrectWaveformNameException("Waveform name exceeds 16 characters");
				}

				if (value.Length < 1) {
					throw new IncorrectWaveformNameException("Waveform name must contain characters");
				}
				for (int i = 0; i < value.Length; i++) {
					char c = value[i];
					if (!char.IsLetter(c) && !char.IsNumber(c) && char.ToUpper(c) != '.' && char.ToUpper(c) != '_'
						&& char.ToUpper(c) != '$' && char.ToUpper(c) != '&' && char.ToUpper(c) != '#'
						&& char.ToUpper(c) != '+' && char.ToUpper(c) != '-' && char.ToUpper(c) != '[' && char.ToUpper(c) != ']')
					{
						throw new IncorrectWaveformNameException("Invalid waveform name");
					}
				}
				waveformName = value;
			}
		}



		#endregion

		#region Package private methods

		internal void Save(BinaryWriter writer)
		{
			// Load reads the fields back in exactly this order and types, so the two methods must
			// change together. The mode is stored as its int value.
			writer.Write(toneCount);
			writer.Write(toneSpacing);
			writer.Write((int) phaseDistribution);
			writer.Write(phaseSeed);
			writer.Write(arbSampleClock);
			writer.Write(notchWidth);
			writer.Write(notchCenter);
			writer.Write(frequency);
			writer.Write(amplitude);
			writer.Write(frequencyShift);
			writer.Write(signalPathGain);
			writer.Write(waveformName);
		}

		/// <summary>
		/// Fields are assigned directly, so loaded values are not clamped and correction data is
		/// not cleared; version is not consulted.
		/// </summary>
		internal void Load(BinaryReader reader, int version)
		{
			toneCount = reader.ReadInt32();
			toneSpacing = reader.ReadDouble();
			phaseDistribution = (PhaseDistributionMode) reader.ReadInt32();
			phaseSeed = reader.ReadInt32();
			arbSampleClock = reader.ReadDouble();
			notchWidth = reader.ReadDouble();
			notchCenter = reader.ReadDouble();
			frequency = reader.ReadDouble();
			amplitude = reader.ReadDouble();
			frequencyShift = reader.ReadDouble();
			signalPathGain = reader.ReadDouble();
			waveformName = reader.ReadString();
		}

		internal void SetDefaults()
		{
			// With these defaults NoiseBandwidth is 80 MHz, exactly the 80% of the 100 MHz clock
			// that SelfTest allows.
			toneCount = 801;
			toneSpacing = 100000.0;
			phaseDistribution = PhaseDistributionMode.Random;
			phaseSeed = 0;
			arbSampleClock = 1e8;
			notchWidth = 1.0;
			notchCenter = 0.0;
			frequency = 1e9;
			amplitude = 0.0;
			frequencyShift = 0.0;
			signalPathGain = 0.0;
			waveformName = "NPR";
		}

		internal void PlayCurrentSignal(SignalGenerator sg)
		{
			// BuildSegment may change ARBSampleClock, so it runs before anything reads the clock
			// for this play.
			Segment segment = BuildSegment(sg);
			sg.Download(segment);
			sg.Play(segment);
		}

		internal void SelfTest(SignalGenerator sg, SpectrumAnalyzer sa)
		{
			// Checks run in a fixed order and stop at the first failure: support, carrier limit,
			// analyzer range, IQ bandwidth, clock ratio and then the analyzer system test.
			string reason = project.SignalGenerator.ValidateSupport(sg);
			if (reason != null) {
				throw new TallalorNPRSignalGeneratorException(reason);
			}

			if (sa != null) {
				reason = project.SpectrumAnalyzer.ValidateSupport(sa);
				if (reason != null) {
					throw new TallalorNPRSpectrumAnalyzerException(reason);
				}
			}

			if (Frequency > sg.RFFrequencyMax) {
				throw new TallalorNPRSignalGeneratorException("Frequency exceeds Signal Generator limit");
			}

			if (sa != null) {
				// The highest absolute edge of the shifted band is checked, so negative shifts
				// also count. For example, 1 GHz shifted by -1.02 GHz with 80 MHz bandwidth gives
				// edges of 20 and 60 MHz, and 60 MHz is tested.
				double shiftedFrequency = project.Signal.Frequency + project.Signal.FrequencyShift;
				double upperEdge = Math.Abs(shiftedFrequency + 0.5*project.Signal.NoiseBandwidth);
				double lowerEdge = Math.Abs(shiftedFrequency - 0.5*project.Signal.NoiseBandwidth);
				double highestFrequency = Math.Max(upperEdge, lowerEdge);
				if (highestFrequency > sa.FrequencyMax) {
					throw new TallalorNPRSpectrumAnalyzerException("Frequency exceeds Spectrum Analyzer limit");
				}
			}

			if (NoiseBandwidth > sg.IQBandwidthMax) {
				throw new TallalorNPRSignalGeneratorException("Signal exceeds Signal Generator bandwidth");
			}

			const double MAX_RATIO = 0.8;
			// With a 100 MHz clock the noise bandwidth may be at most 80 MHz.
			if (NoiseBandwidth > MAX_RATIO*ARBSampleClock) {
				throw new TallalorNPRSignalGeneratorException("Noise Bandwidth cannot exceed " + MAX_RATIO*100 + "% of ARB sample clock");
			}


			if (sa != null) {
				// This check needs both instruments, so it runs last, after the cheaper limit
				// checks.
				TallalorNPRSpectrumAnalyzerStatus saStatus = project.SpectrumAnalyzer.TestSystem(sg, sa);
				
				if (!saStatus.hasRFConnection) {
					throw new SystemNoRFConnectionException("Spectrum Analyzer does not have an RF connection to the Signal Generator");
				}
				if (!saStatus.hasRFReference) {
					throw new SystemNoReferenceException("Spectrum Analyzer does not share an RF reference with the Signal Generator");
				}
				if (!saStatus.mixerWorks) {
					throw new SystemNoRFConnectionException("Spectrum Analyzer has RF connection, but frequency shift value is incorrect");
				}
			}
		}


		internal SignalTone[] GetSignalTones()
		{
			ArrayList toneList = new ArrayList(ToneCount);

			double count = ToneCount;
			double countSquared = Math.Pow(count, 2);
			// Used only by parabolic mode, where tone i gets the phase i² times this increment.
			double phaseIncrement = ((Math.PI/count) * (1 - countSquared))/countSquared;

			// Generate phase scheme
			Random randGen = new Random(PhaseSeed);

			for (int toneIndex = 0; toneIndex < ToneCount; toneIndex++) {
				// Offsets are even because ToneCount is odd; 65 tones run from -64 to 64 in steps
				// of 2.
				int toneOffset = (2*toneIndex)-ToneCount+1;

				// Notched tones are skipped, so the result can hold fewer than ToneCount tones.
				// Constant mode leaves every phase at 0.
				if (IsNotched(toneOffset)) continue;
				double phase = 0;
				if (PhaseDistribution == PhaseDistributionMode.Random) {
					phase = randGen.NextDouble()*2*Math.PI;
				} else if (PhaseDistribution == PhaseDistributionMode.Parabolic) {
					phase = Math.Pow(toneIndex, 2)*phaseIncrement;
				}

				SignalTone tone = new SignalTone(toneOffset, phase);
				toneList.Add(tone);
			}

			return (SignalTone[]) toneList.ToArray(typeof(SignalTone));
		}

		internal bool IsNotched(long offset)
		{
			
			// Both values are cut to whole offsets. With the defaults (801 tones, width 1, center
			// 0), the center is 0 and the half-width is 8. The strict comparisons then remove
			// offsets -6 through 6, which is 7 tones.
			long notchCenterOffset =(long) (ToneCount*2 * NotchCenter/100);
			long notchHalfWidth= (long) (ToneCount*NotchWidth/100);

			long notchStart = notchCenterOffset-notchHalfWidth;
			long notchEnd = notchCenterOffset+notchHalfWidth;
			if (offset > notchStart && offset < notchEnd) { 
				return true; 
			}
			return false;
		}

		// Returns the ratio of the maximum to the average power in the resultant CSD,
		//   or just PeakValue / AverageValue
		internal double PeakToAverageRatio
		{
			// Computes the PAR based on the optimum sample size.
			get {
				// Uses the same snapped spectrum layout as BuildSegment, but adds no cancel tones
				// and does not write the snapped clock back.
				double spacingsPerClock = Math.Floor(ARBSampleClock/ToneSpacing);
				double snappedClock = spacingsPerClock*ToneSpacing;
				long sampleCount = (long) Math.Round(2*snappedClock/ToneSpacing);
				Complex[] csd = new Complex[sampleCount];
				SignalTone[] signalTones = GetSignalTones();
				foreach (SignalTone st in signalTones) {
					long index = st.Offset;
					if (index < 0) index += sampleCount;
					csd[index] = st.ComplexValue;
				}

				Complex[] wave = Dsp.IFFT(csd);

				double total = 0;
				double peakPowerValue = 0;

				// Total power and find the PeakValue
				for (int i = 0; i < wave.Length; i++) {
					double re = wave[i].Real;
					double im = wave[i].Imaginary;
					double d = re*re + im*im;
					total += d;
				
					if (peakPowerValue < d) {
						peakPowerValue = d;
					}
				}
				double average = total/wave.Length;
				// Returned as a plain power ratio, not in dB.
				return peakPowerValue/average;
			}
		}

		#endregion

		#region Private methods

		private Segment BuildSegment(SignalGenerator sg)
		{
			double spacingsPerClock = Math.Floor(ARBSampleClock/ToneSpacing);
			double snappedClock = spacingsPerClock*ToneSpacing;
			// The clock is rounded down to a whole multiple of ToneSpacing; 100 MHz with 30 kHz
			// spacing becomes 99.99 MHz. Setting it through the property also clears the project's
			// correction data before the cancel tones are read below.
			if (snappedClock != ARBSampleClock) ARBSampleClock = snappedClock;

			// Bin width is ToneSpacing/2, so tones two offsets apart are one spacing apart. The
			// defaults give 2000 bins, and offsets -800..800 fill indices 1200..1999 and 0..800.
			long sampleCount = (long) Math.Round(2*snappedClock/ToneSpacing);
			Complex[] csd = new Complex[sampleCount];
			SignalTone[] signalTones = GetSignalTones();
			foreach (SignalTone st in signalTones) {
				long index = st.Offset;
				if (index < 0) index += sampleCount;

				csd[index] = st.ComplexValue;
			}

			// Cancel tones are written after the signal tones and overwrite any signal tone at the
			// same index.
			foreach (CancelTone ct in project.Corrections.GetCancelTones()) {
				long index = ct.Offset;
				if (index < 0) index += sampleCount;

				csd[index] = ct.ComplexValue;
			}
			Complex[] wave = Dsp.IFFT(csd);

			// Construct an NPR segment
			Segment segment = new Segment(waveformName, sampleCount);
			for (long k = 0; k < sampleCount; k++) {
				segment[k] = wave[k];
			}

			// Perform our CW typical mod scaling
			segment.Scale(0.7);

			segment.Option = 22;
			segment.SamplingRate = ARBSampleClock;
			// Half the noise bandwidth, which is the distance from the center to the outermost
			// tone; 40 MHz with the defaults.
			segment.ModFilter = NoiseBandwidth/2.0;
			// Random and parabolic phases use 5 dB of modulation attenuation; constant phase uses
			// 12.
			if (this.phaseDistribution != PhaseDistributionMode.Constant) {
				segment.ModAttenuation = 5.0;
			} else {
				segment.ModAttenuation = 12;
			}
			segment.RuntimeScaling = 100.0;

			// The generator's IQ attenuator is set to the value stored in the segment.
			sg.IQAttenuator = segment.ModAttenuation;
			
			// A failure in either correction is ignored, and the segment is returned with whatever
			// corrections were applied before it.
			try {
				sg.CorrectRFFlatness(segment);
				sg.CorrectIQImbalance(segment);
			} catch {
			}

			return segment;
		}

		#endregion


		#region Private members

		/// <summary>
		/// Save writes these as ints and Load casts them back, so the numbers must stay fixed for
		/// saved projects to load.
		/// </summary>
		public enum PhaseDistributionMode
		{
			Constant = 0,
			Random = 1,
			Parabolic = 2
		}



		private int toneCount;
		private double toneSpacing;
		private PhaseDistributionMode phaseDistribution;
		private int phaseSeed;
		private double arbSampleClock;
		
		private double notchWidth;
		private double notchCenter;

		private double frequency;
		private double amplitude;
		private double frequencyShift;
		private double signalPathGain;
		private string waveformName;

		/// <summary>
		/// Owning project; it supplies the corrections, the instrument settings and the analyzer
		/// used by SelfTest.
		/// </summary>
		private TallalorNPRProject project = null;

		private const string clippedToLowerLimit = "Value clipped to lower limit";
		private const string clippedToUpperLimit = "Value clipped to upper limit";
		#endregion
	}
	#endregion
}
