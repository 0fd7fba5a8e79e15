/*
 * Runs the signal, Verify and Apply jobs against the simulated bench and checks what they leave on
 * the generator, the per-tone results and the events BenchTest records. It also checks that a
 * saved project's cancel tones still work after reopening. Each job is first shown refused without
 * licence option 421.
 */
using System;
using System.IO;
using Agilent.SYVOTOR.NPR;
using Xunit;

public class MeasurementTests : BenchTest
{
	[Fact]
	public void DownloadAndPlayNeedsTheLicenceAndPlaysTheSignal()
	{
		TallalorNPRSignal signal = project.Signal;
		Assert.Equal(NoLicence, Assert.Throws<TallalorNPRSignalGeneratorException>(() => signal.DownloadAndPlay()).Message);

		Licence();
		signal.Frequency = 2e9;
		signal.Amplitude = -5;
		signal.WaveformName = "Comb";
		signal.ToneCount = 401;
		signal.ARBSampleClock = 9e7;
		signal.DownloadAndPlay();
		Assert.True(generator.RFOutputEnabled);
		Assert.Equal(2e9, generator.RFFrequency);
		Assert.Equal(-5, generator.RFPower);
		Assert.Equal("Comb", generator.PlayingSegment.Name);
		Assert.Equal(9e7, generator.PlayingSegment.SamplingRate);

		// Stop turns both the RF output and the ARB off.
		project.SignalGenerator.Stop();
		Assert.False(generator.RFOutputEnabled);
		Assert.False(generator.ArbEnabled);

		// 7 GHz is above the bench generator's 6 GHz RFFrequencyMax.
		signal.Frequency = 7e9;
		Assert.Equal("Frequency exceeds Signal Generator limit",
			Assert.Throws<TallalorNPRSignalGeneratorException>(() => signal.DownloadAndPlay()).Message);
		signal.Frequency = 1e9;
		// 80% of 40 MHz is 32 MHz, which the signal's noise bandwidth is expected to exceed.
		signal.ARBSampleClock = 4e7;
		Assert.Equal("Noise Bandwidth cannot exceed 80% of ARB sample clock",
			Assert.Throws<TallalorNPRSignalGeneratorException>(() => signal.DownloadAndPlay()).Message);
	}

	[Fact]
	public void VerifyMeasuresEachNotchedTone()
	{
		Assert.Equal(NoLicence, Assert.Throws<TallalorNPRSignalGeneratorException>(() => project.Corrections.Verify()).Message);
		Licence();
		project.Signal.DownloadAndPlay();

		TallalorNPRPerformance result = project.Corrections.Verify();
		Assert.True(result.Succeeded);
		// Notched tones sit at 100, 200 and 300 kHz on each side of the carrier; 0 Hz is left out
		// while IgnoreCarrier keeps its default.
		double[] expected = {-300e3, -200e3, -100e3, 100e3, 200e3, 300e3};
		Assert.Equal(expected.Length, result.Count);
		for (int i = 0; i < result.Count; i++)
		{
			Assert.Equal(expected[i], result.GetFrequency(i));
			Assert.True(result.GetPower(i) <= -50);
		}

		// The stub adds LO feedthrough at the carrier, so counting the carrier makes Verify fail.
		project.Corrections.IgnoreCarrier = false;
		result = project.Corrections.Verify();
		Assert.False(result.Succeeded);
		Assert.True(Carrier(result) > -50);
	}

	[Fact]
	public void ApplyCancelsTheCarrierAndTheProjectFileKeepsTheCancelTones()
	{
		Assert.Equal(NoLicence, Assert.Throws<TallalorNPRSignalGeneratorException>(() => project.Corrections.Apply()).Message);
		Licence();
		project.Corrections.IgnoreCarrier = false;

		TallalorNPRPerformance result = project.Corrections.Apply();
		Assert.True(result.Succeeded);
		Assert.True(Carrier(result) <= -50);
		Assert.Equal("status Passed", Last("status"));
		Assert.Contains("iteration 1", events);
		Assert.Contains("tuned 0", events);
		Assert.Contains("level 0", events);
		Assert.Equal("completed", events[events.Count - 1]);
		// The corrections stay in force after Apply, so a plain Verify also passes.
		result = project.Corrections.Verify();
		Assert.True(result.Succeeded);
		Assert.True(Carrier(result) <= -50);

		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".npr");
		project.SaveAs(file);
		TallalorNPRProject opened = new TallalorNPRProject();
		opened.Open(file);
		File.Delete(file);
		opened.Signal.DownloadAndPlay();
		events.Clear();
		Assert.True(opened.Corrections.Verify().Succeeded);
		// The reopened project passes Verify on the cancel tones read from the file, with no Apply
		// iterations run.
		Assert.DoesNotContain("iteration 1", events);
	}

	[Fact]
	public void ApplyReportsItsStagesForTheDynamicRbwWaveform()
	{
		Licence();
		project.Corrections.IgnoreCarrier = false;
		project.Signal.WaveformName = "DynRbwOpt9";
		Assert.True(project.Corrections.Apply().Succeeded);
		// Initialize is the first stage reported and Finished the last.
		Assert.Equal("stage Initialize", events.Find(e => e.StartsWith("stage")));
		Assert.Equal("stage Finished", Last("stage"));
	}

	[Fact]
	public void AbortStopsApplyAtTheNextTone()
	{
		Licence();
		project.Corrections.IgnoreCarrier = false;
		// The Tuned handler calls Abort, so Apply stops after the first tone, reports Failed and
		// still raises MeasurementCompleted.
		abortOnTuned = true;
		TallalorNPRPerformance result = project.Corrections.Apply();
		Assert.False(result.Succeeded);
		Assert.Single(events.FindAll(e => e.StartsWith("tuned")));
		Assert.Equal("status Failed", Last("status"));
		Assert.Contains("completed", events);
	}
}
