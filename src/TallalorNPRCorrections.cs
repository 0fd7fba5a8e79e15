using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections;
using Agilent.SYVOTOR.Hardware;

namespace Agilent.SYVOTOR.NPR
{
	/// <summary>
	/// Provides a set of operations for performing noise power ratio
	/// measurements and applying calibration corrections to eliminate
	/// the signal carrier.
	/// </summary>
	public class TallalorNPRCorrections
	{
		// Argument check strings

		private const string clippedToLowerLimit  = "Value clipped to lower limit";
		private const string clippedToUpperLimit  = "Value clipped to upper limit";

		/// <summary>
		/// Margin in dB added to a measured level before comparing it with the target, so a tone
		/// counts as needing work when it is within 2.3 dB of the target.
		/// </summary>
		private const double cancellationThreshold = 2.3;

		// Correction status constants

		public  enum CorrectionStatus {Cleared, Passed, Failed }

		// Delegates used to inform client of status changes

		public delegate void CorrectionStatusChangedHandler(CorrectionStatus status);
		public delegate void TunedHandler(double f);
		public delegate void LevelUpdatedHandler(double f, double level);
		public delegate void IterationUpdatedHandler(int iteration);
		public delegate void StageUpdatedHandler(string stage);
		public delegate void MeasurementCompletedHandler();

		// Container objects for static delegates (required for Jscript compatibility)

		private static CorrectionStatusChangedHandler correctionStatusChangedHandler = null;
		/// <summary>
		/// Static handlers are shared by every instance, so events raised by one project reach
		/// subscribers of all projects.
		/// </summary>
		private static TunedHandler tunedHandler = null;
		private static LevelUpdatedHandler levelUpdatedHandler = null;
		private static IterationUpdatedHandler iterationUpdatedHandler = null;
		private static StageUpdatedHandler stageUpdatedHandler = null;
		private static MeasurementCompletedHandler measurementCompletedHandler = null;


		TallalorNPRProject       project = null;

		double              desiredSuppression = 0;
		int                 iterationLimit = 0;
		bool                ignoreCarrier = false;

		CancelTone[]        cancelTones = null;

		CorrectionStatus    correctionStatus = CorrectionStatus.Cleared;
		string              correctedSN = "";
		/// <summary>
		/// Set from another thread by Abort and polled between tone measurements, so a run stops
		/// only at a loop boundary.
		/// </summary>
		bool                abort = false;


		/// <summary>
		/// Defaults are applied here, so a fresh instance starts Cleared with 50 dB suppression and
		/// 10 iterations, and subscribers are notified.
		/// </summary>
		internal TallalorNPRCorrections(TallalorNPRProject project)
		{
			this.project = project;
			SetDefaults();
		}

		/// <summary>
		/// Performs a noise power ratio measurement and applies calibration corrections
		/// to eliminate the signal carrier.
		/// </summary>
		/// <returns>Performance data associated with the calibration</returns>
		public TallalorNPRPerformance Apply()
		{
			return Measure(true);
		}

		/// <summary>
		/// Performs a noise power ratio measurement without applying any calibration
		/// corrections to eliminate the signal carrier.
		/// </summary>
		/// <returns>Performance data associated with the measurement</returns>
		public TallalorNPRPerformance Verify()
		{
			return Measure(false);
		}

		/// <summary>
		/// Stops the calibration measurement on the next internal boundary.
		/// Useful for monitoring application status.
		/// </summary>
		public void Abort()
		{
			abort = true;
		}

		/// <summary>
		/// Clears the current project's signal generator calibration data.
		/// </summary>
		public void Clear()
		{
			ClearCorrectionData();
		}

		/// <summary>
		/// Clears the current project's signal generator calibration data
		/// as well as any memory-resident data.
		/// </summary>
		public void ClearAll()
		{
			ClearCorrectionData();
			try
			{
				// Failure to reach the generator is swallowed, so ClearAll still clears the stored
				// corrections when no instrument is present.
				SignalGenerator sg = SignalGenerator.Connect(project.SignalGenerator.Address, null, false);
				sg.ClearCalibration();
				sg.GoToLocal();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Gets or sets the desired suppression of the signal carrier. Valid values are
		/// between 20 and 70 dB. If the value is out of range, it is then clipped to the
		/// limiting value &amp; an ArgumentOutOfRangeException is raised. The default
		/// is 50 dB.
		/// </summary>
		public double DesiredSuppression
		{
			get {return desiredSuppression;}
			set 
			{
				// The value is rounded before range checking, so 19.6 is accepted as 20 while 19.4
				// is clipped to 20 and still throws.
				double rnd = Math.Round(value, 0);
				ArgumentOutOfRangeException e = null;
				if (rnd < 20)
				{
					desiredSuppression = 20;
					e = new ArgumentOutOfRangeException("DesiredSuppression", value, clippedToLowerLimit);
				}
				else if (rnd > 70)
				{
					desiredSuppression = 70;
					e = new ArgumentOutOfRangeException("DesiredSuppression", value, clippedToUpperLimit);
				}
				else
				{
					desiredSuppression = rnd;
				}
				// The clipped value is stored before the exception is thrown, so a caller that
				// catches it keeps a valid limit.
				if (e != null) {throw e;}
			}
		}

		/// <summary>
		/// Gets or sets the iteration limit which controls the number of attempts the calibration
		/// process is allowed to try to suppress the carrier to the desired suppression. Valid
		/// values are between 1 and 10. If the value is out of range, it is then clipped to the
		/// limiting value &amp; an ArgumentOutOfRangeException is raised. The default
		/// is 10.
		/// </summary>
		public int IterationLimit
		{
			get {return iterationLimit;}
			set 
			{
				ArgumentOutOfRangeException e = null;
				if (value < 1)
				{
					iterationLimit = 1;
					e = new ArgumentOutOfRangeException("IterationLimit", value, clippedToLowerLimit);
				}
				else if (value > 10)
				{
					iterationLimit = 10;
					e = new ArgumentOutOfRangeException("IterationLimit", value, clippedToUpperLimit);
				}
				else
				{
					iterationLimit = value;
				}
				if (e != null) {throw e;}
			}
		}

		/// <summary>
		/// Gets or sets the instruction whether or not any effort is made to suppress the
		/// signal carrier. The default is true.
		/// </summary>
		public bool IgnoreCarrier
		{
			get {return ignoreCarrier;}
			set
			{
				if (ignoreCarrier != value)
				{
					// Changing this alters which tones are built into cancelTones, so existing
					// corrections no longer match and are discarded first.
					project.Corrections.ClearCorrectionData();
					ignoreCarrier = value;
				}
			}
		}

		/// <summary>
		/// Event to notify client of CorrectionStatus changes
		/// </summary>
		public static event CorrectionStatusChangedHandler CorrectionStatusChanged 
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add	{correctionStatusChangedHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]	remove	{correctionStatusChangedHandler -= value;}
		}
	
		/// <summary>
		/// Event to notify client of signal generator tuning changes
		/// </summary>
		public static event TunedHandler Tuned 
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add	{tunedHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]	remove	{tunedHandler -= value;}
		}
	
		/// <summary>
		/// Event to notify client of level measurement changes
		/// </summary>
		public static event LevelUpdatedHandler LevelUpdated 
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add	{levelUpdatedHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]	remove	{levelUpdatedHandler -= value;}
		}
	
		/// <summary>
		/// Event to notify client of calibration iteration
		/// </summary>
		public static event IterationUpdatedHandler IterationUpdated 
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add	{iterationUpdatedHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]	remove	{iterationUpdatedHandler -= value;}
		}
	
		/// <summary>
		/// Event to notify client of measurement stage changes
		/// </summary>
		public static event StageUpdatedHandler StageUpdated 
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add	{stageUpdatedHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]	remove	{stageUpdatedHandler -= value;}
		}
	
		/// <summary>
		/// Event to notify client measurement completion
		/// </summary>
		public static event MeasurementCompletedHandler MeasurementCompleted 
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add	{measurementCompletedHandler += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]	remove	{measurementCompletedHandler -= value;}
		}
	

		internal void Save(BinaryWriter writer)
		{
			writer.Write(desiredSuppression);
			writer.Write(iterationLimit);
			writer.Write(ignoreCarrier);
			// With no tones, only a zero count is written and status and serial number are
			// omitted; Load mirrors this by resetting them when the count is zero.
			if (cancelTones == null)
			{
				writer.Write(0);
				return;
			}
			writer.Write(cancelTones.Length);
			for (int i=0; i<cancelTones.Length; i++)
			{
				cancelTones[i].Save(writer);
			}
			writer.Write((int)correctionStatus);
			writer.Write(correctedSN);
		}

		/// <summary>
		/// Fields must be read in exactly the order Save writes them.
		/// </summary>
		internal void Load(BinaryReader reader, int version)
		{
			desiredSuppression = reader.ReadDouble();
			iterationLimit     = reader.ReadInt32();
			ignoreCarrier      = reader.ReadBoolean();
			int count          = reader.ReadInt32();
			if (count == 0)
			{
				cancelTones = null;
				correctionStatus = CorrectionStatus.Cleared;
				correctedSN = "";
			}
			else
			{
				cancelTones = new CancelTone[count];
				for (int i=0; i<count; i++)
				{
					cancelTones[i] = new CancelTone(reader, version);
				}
				// The status is cast without range checking, so an unknown integer from the file
				// becomes an undefined enum value.
				correctionStatus = (CorrectionStatus)reader.ReadInt32();
				correctedSN = reader.ReadString();
			}	
			if (correctionStatusChangedHandler != null)
				correctionStatusChangedHandler(correctionStatus);
		}
		
		internal void SetDefaults()
		{
			desiredSuppression   = 50;
			iterationLimit       = 10;
			ignoreCarrier        = true;			
			cancelTones          = null;
			correctionStatus     = CorrectionStatus.Cleared;
			
			if (correctionStatusChangedHandler != null)
				correctionStatusChangedHandler(correctionStatus);
		}

		/// <summary>
		/// Corrections belong to one generator; a different serial number makes them invalid.
		/// </summary>
		internal void ValidateCorrection(SignalGenerator sg)
		{
			//	If sn for sg is different than archived calibration sn, clear calibration

			if (correctedSN != sg.SerialNumber)
			{
				ClearCorrectionData();
			}
		}

		internal CancelTone[] GetCancelTones()
		{
			if (cancelTones == null)
			{
				ArrayList toneList = new ArrayList(project.Signal.ToneCount);
				for (int i=0; i<project.Signal.ToneCount; i++)
				{
					// Maps index i to a symmetric odd or even offset: with 4 tones i=0..3 gives
					// k=-3,-1,1,3, and with 5 tones gives -4,-2,0,2,4, where only 0 is the
					// carrier.
					int k = 2 * i - project.Signal.ToneCount + 1;
					if ((k != 0) || !IgnoreCarrier)
						{
						if (project.Signal.IsNotched(k))
						{
							CancelTone t = new CancelTone(k);
							toneList.Add(t);
						}
					}
				}
				// The list is cached; later changes to the signal are not seen until
				// ClearCorrectionData sets it back to null.
				cancelTones = (CancelTone[])toneList.ToArray(typeof(CancelTone));
			}
			return cancelTones;
		}

		internal void ClearCorrectionData()
		{
			cancelTones = null;
			correctionStatus = CorrectionStatus.Cleared;
			if (correctionStatusChangedHandler != null)
				correctionStatusChangedHandler(correctionStatus);
		}

		/// <summary>
		/// Subtracts two dB powers in linear terms; the floor of 1e-300 keeps Log10 finite,
		/// returning about -3000 dB when p2 is at least p1.
		/// </summary>
		double LinearSubtract(double p1, double p2)
		{
			double x = Math.Pow(10,0.1*p1);
			double y = Math.Pow(10,0.1*p2);
			double z = x - y;
			if (z<1.0e-300) z = 1.0e-300;
			return 10*Math.Log10(z);
		}
		TallalorNPRPerformance Measure(bool correcting)
		{
			abort = false;
			TallalorNPRPerformance result = null;
			
			// Stage events and the no-signal noise measurement are only used for this one waveform
			// name.
			bool optimizeRbw = "DynRbwOpt9" == project.Signal.WaveformName;
			
			if (optimizeRbw && stageUpdatedHandler != null)
				stageUpdatedHandler("Initialize");
			
			SignalGenerator sg = null;
			try
			{
				sg = SignalGenerator.Connect(project.SignalGenerator.Address, null, false);
			}
			catch
			{
				throw new TallalorNPRSignalGeneratorException("Unable to connect to Signal Generator");
			}
			if (sg == null) throw new TallalorNPRSignalGeneratorException("Unable to connect to Signal Generator");

			SpectrumAnalyzer sa = null;
			try
			{
				sa = SpectrumAnalyzer.Connect(project.SpectrumAnalyzer.Address, null, false);
			}
			catch
			{
				throw new TallalorNPRSpectrumAnalyzerException("Unable to connect to Spectrum Analyzer");
			}
			if (sa == null) throw new TallalorNPRSpectrumAnalyzerException("Unable to connect to Spectrum Analyzer");

			project.Signal.SelfTest(sg, sa);

			if (correcting)
			{
				if (optimizeRbw && stageUpdatedHandler != null)
					stageUpdatedHandler("Linear Calibration");
				
				ValidateCorrection(sg);

				sg.RFFrequency = project.Signal.Frequency;
				sg.RFPower = project.Signal.Amplitude;

				project.Signal.PlayCurrentSignal(sg);

				sg.FrequencyShift = project.Signal.FrequencyShift;

				sg.Calibrate(sa);
			}

			if (optimizeRbw && stageUpdatedHandler != null)
				stageUpdatedHandler("Measure");

			CancelTone[] cancelTones = GetCancelTones();
			// Status stays Failed unless the loop later reaches Passed, including on abort or
			// exception.
			if (correcting)
				correctionStatus = CorrectionStatus.Failed;
			// Analyzer state is saved before the preset so it can be restored once the measurement
			// ends.
			sa.SaveState("NPRSAVED.STA");
			sa.Preset();

			// set reference level and attenuation
			double powerMax = project.Signal.Amplitude + project.Signal.SignalPathGain;
			double powerWithGain = powerMax - 10.0*Math.Log10(project.Signal.ToneCount);
			// Rounds the per-tone power to the nearest 10 dB step plus 10 dB headroom: a per-tone
			// power of -23 dBm gives a reference level of -10 dBm.
			sa.ReferenceLevel = 10.0+10.0*Math.Round(powerWithGain/10.0);
			// Each dB of target above 38 dB adds half a dB of attenuation: 50 dB gives 6 dB extra.
			double extraAttenuation = (DesiredSuppression-38.0)/2;
			double peakToAvgRatio = project.Signal.PeakToAverageRatio;
			double calculatedAttenuation = powerMax + peakToAvgRatio + extraAttenuation;
			calculatedAttenuation = Math.Min(calculatedAttenuation, 70);
			calculatedAttenuation = Math.Max(calculatedAttenuation, 10);
			sa.Attenuation = calculatedAttenuation;

			sa.ContinuousSweepEnabled = false;
			sa.AutoAlignEnabled = false;
			sa.Averages = 0;
			sa.MarkerMode = SpectrumAnalyzer.MarkerModeType.Normal;
			sa.Span = 0;

			double rbw = 100;
			// RBW is kept at or below half the tone spacing so neighbouring tones stay out of the
			// measurement bandwidth.
			double rbwLimit = Math.Min(0.5*project.Signal.ToneSpacing, 1000);
			rbw = Math.Min(rbw, rbwLimit);
			sa.RBW = rbw;
			sa.VBW = rbw;

			double sweepTime = 0.2;
			// Must reset the sweep position to 0 before changing the sweep time, to avoid
			// misalignment errors (timing).
			sa.MarkerPosition = 0;
			sa.SweepTime = sweepTime;
			sa.MarkerFunction = SpectrumAnalyzer.MarkerFunctionType.Position;
			sa.MarkerPosition = sweepTime;
			
			// Determine closest tone to carrier

			SignalTone[] tones = project.Signal.GetSignalTones();
			SignalTone tone = null;
			int diff = int.MaxValue;
			foreach (SignalTone t in tones)
			{
				// The carrier at offset 0 is skipped; the reference is the nearest nonzero tone,
				// and tone stays null if the signal has no such tone.
				if (Math.Abs(t.Offset) > 0)
				{
					if (diff > Math.Abs(t.Offset))
					{
						diff = Math.Abs(t.Offset);
						tone = t;
					}
				}
			}

			// Measure whole level of signal

			if (correcting)
				project.Signal.PlayCurrentSignal(sg);
			// The reference tone is swept ten times longer for a steadier level.
			sa.SweepTime = sweepTime*10;
			sa.MarkerPosition = sweepTime*10;
			double noiseLevel = -200;
				
			double resolutionBandwidth = sa.RBW;
			if (correcting)
			{
				if (optimizeRbw)
				{
					// measure noise without signal
					sg.RFOutputEnabled = false;
					noiseLevel = MeasureTone(sa, tone);
				}
			}
			sg.RFOutputEnabled = true;
				
			// All later tone levels are stored in dB relative to the reference tone's level.
			double referenceToneLevel = MeasureTone(sa,tone);
			sa.SweepTime = sweepTime;
			sa.MarkerPosition = sweepTime;

			if (correcting)
			{
				if (optimizeRbw)
				{
					double testLevel = (referenceToneLevel - noiseLevel) - 10.0;
					// RBW is scaled by how far the signal-to-noise margin exceeds the target: a 10
					// dB excess gives 10 times the RBW, then it is clamped to 10 to 1000 and half
					// the spacing.
					double tmpRBW = resolutionBandwidth * Math.Pow(10, (0.1 * (testLevel - desiredSuppression)));
		
					tmpRBW = Math.Min(tmpRBW, rbwLimit);
					tmpRBW = Math.Min(tmpRBW, 1000);
					tmpRBW = Math.Max(tmpRBW, 10);
					// Sweep time tracks RBW, so 100 Hz gives 0.2 s.
					sweepTime = 20/tmpRBW;
		
					sa.RBW = tmpRBW;
					rbw = sa.RBW;
					sa.VBW = rbw;
					sa.SweepTime = sweepTime;
					sa.MarkerPosition = sweepTime;
				}
			}
			foreach (CancelTone ct in cancelTones)
			{
				ct.LevelValid = false;
			}


			// Calibration loop

			if (iterationUpdatedHandler != null) iterationUpdatedHandler(0);
			bool partialIteration = false;
			int iteration = 0;
			for(;;)
			{
				int failures = 0;
				bool done = true;

				// A partial pass never ends the run by itself; done is forced false so another
				// full check follows.
				if (partialIteration)
					done = false;

				// Measure

				if (correcting)
					project.Signal.PlayCurrentSignal(sg);
				if (stageUpdatedHandler != null)
					stageUpdatedHandler("Measure");
				foreach (CancelTone ct in cancelTones)
				{
					if (abort) break;
					if ((partialIteration == false) || ct.PartialFlag)
					{
						if (tunedHandler != null) tunedHandler(ComputeFrequencyOffset(ct));
						if (!ct.LevelValid)
						{
							ct.LevelMeasured = MeasureTone(sa, ct) - referenceToneLevel;

							if (levelUpdatedHandler != null) levelUpdatedHandler(ComputeFrequencyOffset(ct), ct.LevelMeasured);
						}
						// Levels are negative dB relative to the reference tone, so with a 50 dB target a tone
						// fails when it is above -50.
						if (ct.LevelMeasured > - project.Corrections.DesiredSuppression)
						{
							done = false;
							failures++;
						}
					}
				}
				result = new TallalorNPRPerformance(cancelTones, project.Signal.ToneSpacing);
				if (done && !abort)
				{
					if (correcting)
						correctionStatus = CorrectionStatus.Passed;
					result.Succeeded = true;
					break;
				}
				if (!correcting || abort)
					break;
				// Partial passes with no failures skip correction and fall through to switching
				// back to full passes.
				if(!partialIteration || (failures > 0))
				{
					iteration++;
					// The counter is incremented before the check, so at most iterationLimit
					// correction rounds run.
					if (iterationLimit < iteration) break;
					if (iterationUpdatedHandler != null) iterationUpdatedHandler(iteration);
					foreach (CancelTone ct in cancelTones)
					{
						ct.ReductionFlag = false;
						if (!partialIteration || ct.PartialFlag)
						{
							if (ct.LevelMeasured + cancellationThreshold > - desiredSuppression)
							{
								ct.ReductionFlag = true;
								ct.CorrectionsLocked = false;

								ct.Power = NPRIP.CalculateProbe1Power(ct.LevelMeasured);
								ct.Phase = NPRIP.CalculateProbe1Phase(ct.LevelMeasured);
							}
						}
					}

					// Probe 1

					project.Signal.PlayCurrentSignal(sg);
					if (stageUpdatedHandler != null)
						stageUpdatedHandler("Probe 1");
					foreach (CancelTone ct in cancelTones)
					{
						if (abort) break;
						if (ct.ReductionFlag)
						{
							if (tunedHandler != null) tunedHandler(ComputeFrequencyOffset(ct));
							ct.LevelProbe1 = MeasureTone(sa, ct) - referenceToneLevel;
							// A tone already below the target after probe 1 is locked and skips
							// probe 2 and cancel.
							if (ct.LevelProbe1 + cancellationThreshold < - desiredSuppression)
							{
								ct.CorrectionsLocked  = true;
								if (levelUpdatedHandler != null) levelUpdatedHandler(ComputeFrequencyOffset(ct), ct.LevelProbe1);
							}
							else
							{
								ct.Phase = NPRIP.CalculateProbe2Phase(ct.LevelMeasured, ct.LevelProbe1);
							}
						}
					}
				
					// Probe 2

					if (abort) break;
					project.Signal.PlayCurrentSignal(sg);
					if (stageUpdatedHandler != null)
						stageUpdatedHandler("Probe 2");
					foreach (CancelTone ct in cancelTones)
					{
						if (abort) break;
						if (ct.ReductionFlag && ct.CorrectionsLocked == false)
						{
							if (tunedHandler != null) tunedHandler(ComputeFrequencyOffset(ct));
							ct.LevelProbe2 = MeasureTone(sa, ct) - referenceToneLevel;

							double drop = ct.LevelMeasured - ct.LevelProbe2;
							bool belowTarget = ct.LevelProbe2 + cancellationThreshold < - desiredSuppression;
							// A drop of more than 6 dB from probe 2 is also accepted as good
							// enough.
							bool droppedEnough = drop > 6.0;
							if (belowTarget || droppedEnough)
							{
								ct.CorrectionsLocked = true;
								if (levelUpdatedHandler != null) levelUpdatedHandler(ComputeFrequencyOffset(ct), ct.LevelProbe2);
							}
							else
							{
								ct.Phase = NPRIP.CalculateCancelPhase(ct.LevelMeasured, ct.LevelProbe1);
							}
						}
					}

					// Cancel

					if (abort) break;
					project.Signal.PlayCurrentSignal(sg);
					if (stageUpdatedHandler != null)
						stageUpdatedHandler("Cancel");
					foreach (CancelTone ct in cancelTones)
					{
						if (abort) break;
						if (ct.ReductionFlag && ct.CorrectionsLocked == false)
						{
							if (tunedHandler != null) tunedHandler(ComputeFrequencyOffset(ct));
							double lc = MeasureTone(sa, ct) - referenceToneLevel;
							double best = ct.LevelProbe2;
							if (lc < best)
								best = lc;

							// A correction is kept only if the best of probe 2 and cancel improves
							// on the start by more than 0.1 dB.
							if(best + 0.1 < ct.LevelMeasured)
							{
								ct.CorrectionsLocked = true;
								ct.Phase = NPRIP.CalculateFinalPhase(ct.LevelMeasured, ct.LevelProbe1, ct.LevelProbe2, lc);
								double prePower = NPRIP.CalculateFinalPower(ct.LevelMeasured, ct.LevelProbe1, ct.LevelProbe2, lc);
								if (levelUpdatedHandler != null) levelUpdatedHandler(ComputeFrequencyOffset(ct), prePower);
							}
							else
								ct.CorrectionsLocked = false;
						}
					}

					if (abort) break;
					correctedSN = sg.SerialNumber;

					bool cancelling = false;
					foreach (CancelTone ct in cancelTones)
					{
						cancelling |= ct.CorrectionsLocked;
						ct.MergeCorrection();

					}
					if (cancelling)
					{
						foreach (CancelTone ct in cancelTones)
						{
							ct.LevelValid = false;
						}
					}
					else if (failures > 0)
					{
						break;
					}
				}
				if (partialIteration)
				{
					if (failures == 0)
					{
						partialIteration = false;
					}
				}
				else if (failures < (cancelTones.Length/3))
				{
					foreach (CancelTone ct in cancelTones)
					{
						ct.PartialFlag = ct.ReductionFlag;
					}
					partialIteration = true;
				}
			}
			if (optimizeRbw && stageUpdatedHandler != null)
				stageUpdatedHandler(abort?"Aborted":result.Succeeded?"Finished":"Failed");
			foreach (CancelTone ct in cancelTones)
			{
				// Unlocking before merging applies the final corrections to the generator state in
				// this state.
				ct.CorrectionsLocked = false;
				ct.MergeCorrection();
			}
			if (correcting)
				project.Signal.PlayCurrentSignal(sg);
			// Restores the analyzer settings saved before the preset.
			sa.LoadState("NPRSAVED.STA");
			sa.DeleteState("NPRSAVED.STA");
			sg.GoToLocal();
			sa.GoToLocal();
			if (correctionStatusChangedHandler != null)
				correctionStatusChangedHandler(correctionStatus);
			if (measurementCompletedHandler != null)
				measurementCompletedHandler();
			return result;
		}

		double MeasureTone(SpectrumAnalyzer sa, Tone tone)
		{
			double frequency = project.Signal.Frequency + ComputeFrequencyOffset(tone);
			double f = Math.Abs(frequency + project.Signal.FrequencyShift);
			sa.CenterFrequency = f;
			sa.Sweep();
			return sa.MarkerValue;
		}

		private double ComputeFrequencyOffset(Tone tone)
		{
			return tone.Offset * project.Signal.ToneSpacing / 2;
		}

	}
}
