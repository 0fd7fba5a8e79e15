/*
 * Checks that the corrections' numeric settings are rounded before they are clipped. Also checks
 * that stored corrections stop applying after a generator serial change, after Clear, and after
 * ClearAll.
 */
using System;
using Agilent.SYVOTOR.NPR;
using Xunit;

public class CorrectionsTests : BenchTest
{
	[Fact]
	public void SettingsRoundBeforeTheyClip()
	{
		TallalorNPRCorrections corrections = project.Corrections;
		corrections.DesiredSuppression = 19.6;
		Assert.Equal(20, corrections.DesiredSuppression);
		corrections.DesiredSuppression = 30;
		Assert.Throws<ArgumentOutOfRangeException>(() => corrections.DesiredSuppression = 19.4);
		// The out-of-range setter still stores the clipped value: 19.4 rounds to 19 and clips to
		// 20, which replaces 30, and then the setter throws.
		Assert.Equal(20, corrections.DesiredSuppression);

		Assert.Throws<ArgumentOutOfRangeException>(() => corrections.IterationLimit = 0);
		Assert.Equal(1, corrections.IterationLimit);
		Assert.Throws<ArgumentOutOfRangeException>(() => corrections.IterationLimit = 11);
		Assert.Equal(10, corrections.IterationLimit);
	}

	[Fact]
	public void CorrectionsAreDroppedForAnotherGeneratorAndByClearAndClearAll()
	{
		Licence();
		project.Corrections.IgnoreCarrier = false;

		Assert.True(project.Corrections.Apply().Succeeded);
		generator.SerialNumber = "OTHER";
		Assert.False(CarrierPassesAfterPlaying());

		Assert.True(project.Corrections.Apply().Succeeded);
		project.Corrections.Clear();
		Assert.False(CarrierPassesAfterPlaying());

		Assert.True(project.Corrections.Apply().Succeeded);
		project.SignalGenerator.Address = "GPIB0::5::INSTR";
		// ClearAll runs while the address points elsewhere, yet it still drops the corrections
		// made at the bench address.
		project.Corrections.ClearAll();
		project.SignalGenerator.Address = "GPIB0::19::INSTR";
		Assert.False(CarrierPassesAfterPlaying());
	}

	bool CarrierPassesAfterPlaying()
	{
		project.Signal.DownloadAndPlay();
		// A null carrier makes this lifted comparison false.
		return Carrier(project.Corrections.Verify()) <= -project.Corrections.DesiredSuppression;
	}
}
