/*
 * Tests the signal settings: values out of range are clipped, each setting change reports one
 * cleared status, waveform names must follow set rules, and the CCDF has the expected shape.
 */
using System;
using Agilent.SYVOTOR.NPR;
using Xunit;

public class SignalTests : BenchTest
{
	[Fact]
	public void OutOfRangeValuesAreStoredClippedAndRefused()
	{
		TallalorNPRSignal signal = project.Signal;
		// The setter stores the clipped minimum, 65, and still throws.
		Assert.Throws<ArgumentOutOfRangeException>(() => signal.ToneCount = 10);
		Assert.Equal(65, signal.ToneCount);
		Assert.Throws<ArgumentOutOfRangeException>(() => signal.Amplitude = 20);
		Assert.Equal(10, signal.Amplitude);
		// An even count is stored as the next higher value, 101.
		signal.ToneCount = 100;
		Assert.Equal(101, signal.ToneCount);
	}

	[Fact]
	public void ChangingASettingClearsTheCorrections()
	{
		// The earlier events are cleared so that only the two changes below are counted.
		events.Clear();
		project.Signal.NotchWidth = 2;
		project.Signal.PhaseDistribution = TallalorNPRSignal.PhaseDistributionMode.Parabolic;
		Assert.Equal(new[] {"status Cleared", "status Cleared"}, events);
	}

	[Fact]
	public void WaveformNameTakesOnlyAllowedNames()
	{
		TallalorNPRSignal signal = project.Signal;
		Assert.Equal("Waveform name must contain characters",
			Assert.Throws<IncorrectWaveformNameException>(() => signal.WaveformName = "").Message);
		Assert.Equal("Waveform name exceeds 16 characters",
			Assert.Throws<IncorrectWaveformNameException>(() => signal.WaveformName = "ABCDEFGHIJKLMNOPQ").Message);
		Assert.Equal("Invalid waveform name",
			Assert.Throws<IncorrectWaveformNameException>(() => signal.WaveformName = "a b").Message);
		// A refused name leaves the previous name in place.
		Assert.Equal("NPR", signal.WaveformName);

		signal.WaveformName = "a9._$&#+-[]";
		Assert.Equal("a9._$&#+-[]", signal.WaveformName);
	}

	[Fact]
	public void CcdfFallsFromNearOneOverE()
	{
		double[] ccdf = project.Signal.ComputeCCDF(1.0);
		// The 16 values never rise and end at zero.
		Assert.Equal(16, ccdf.Length);
		Assert.InRange(ccdf[0], 0.30, 0.45);
		for (int i = 1; i < ccdf.Length; i++)
		{
			Assert.True(ccdf[i] <= ccdf[i - 1]);
		}
		Assert.Equal(0, ccdf[15]);

		project.Signal.PhaseDistribution = TallalorNPRSignal.PhaseDistributionMode.Constant;
		// Constant phases put a larger share of the signal above the twelfth level.
		Assert.True(project.Signal.ComputeCCDF(1.0)[12] > ccdf[12]);
	}
}
