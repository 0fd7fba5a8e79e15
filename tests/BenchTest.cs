using System;
using System.Collections.Generic;
using Agilent.SYVOTOR.Hardware;
using Agilent.SYVOTOR.NPR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh project on the stand-in bench. Records the corrections' six events, unhooks them and
/// puts back the bench fields after each test.
/// </summary>
public abstract class BenchTest : IDisposable
{
	protected const string NoLicence = "Signal Generator does not have a license to run this software.";

	protected readonly SignalGenerator generator = SignalGenerator.Bench;
	protected readonly SpectrumAnalyzer analyzer = SpectrumAnalyzer.Bench;
	protected readonly TallalorNPRProject project = new TallalorNPRProject();
	protected readonly List<string> events = new List<string>();
	protected bool abortOnTuned;

	readonly string model, firmware, serial, options, analyzerModel, analyzerFirmware;
	readonly bool generatorReference, analyzerReference;

	protected BenchTest()
	{
		model = generator.Model; firmware = generator.Firmware; serial = generator.SerialNumber;
		options = generator.Options; generatorReference = generator.RFExternalReference;
		analyzerModel = analyzer.Model; analyzerFirmware = analyzer.Firmware;
		analyzerReference = analyzer.RFExternalReference;
		TallalorNPRCorrections.CorrectionStatusChanged += OnStatus;
		TallalorNPRCorrections.Tuned += OnTuned;
		TallalorNPRCorrections.LevelUpdated += OnLevel;
		TallalorNPRCorrections.IterationUpdated += OnIteration;
		TallalorNPRCorrections.StageUpdated += OnStage;
		TallalorNPRCorrections.MeasurementCompleted += OnCompleted;
	}

	public virtual void Dispose()
	{
		TallalorNPRCorrections.CorrectionStatusChanged -= OnStatus;
		TallalorNPRCorrections.Tuned -= OnTuned;
		TallalorNPRCorrections.LevelUpdated -= OnLevel;
		TallalorNPRCorrections.IterationUpdated -= OnIteration;
		TallalorNPRCorrections.StageUpdated -= OnStage;
		TallalorNPRCorrections.MeasurementCompleted -= OnCompleted;
		generator.Model = model; generator.Firmware = firmware; generator.SerialNumber = serial;
		generator.Options = options; generator.RFExternalReference = generatorReference;
		analyzer.Model = analyzerModel; analyzer.Firmware = analyzerFirmware;
		analyzer.RFExternalReference = analyzerReference;
	}

	/// <summary>
	/// Gives the bench generator the licence option, for this test only.
	/// </summary>
	protected void Licence()
	{
		generator.Options += ",421";
	}

	/// <summary>
	/// The last recorded event that starts with the kind, or null.
	/// </summary>
	protected string Last(string kind)
	{
		return events.FindLast(e => e.StartsWith(kind));
	}

	/// <summary>
	/// The power measured at the carrier (0 Hz), or null where it is not among the pairs.
	/// </summary>
	protected static double? Carrier(TallalorNPRPerformance result)
	{
		for (int i = 0; i < result.Count; i++)
		{
			if (result.GetFrequency(i) == 0) return result.GetPower(i);
		}
		return null;
	}

	void OnStatus(TallalorNPRCorrections.CorrectionStatus status) { events.Add("status " + status); }
	void OnTuned(double f) { events.Add("tuned " + f); if (abortOnTuned) project.Corrections.Abort(); }
	void OnLevel(double f, double level) { events.Add("level " + f); }
	void OnIteration(int iteration) { events.Add("iteration " + iteration); }
	void OnStage(string stage) { events.Add("stage " + stage); }
	void OnCompleted() { events.Add("completed"); }
}
