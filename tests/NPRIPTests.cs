using System;
using System.Numerics;
using Agilent.SYVOTOR.NPR;
using Xunit;

public class NPRIPTests
{
	// What the analyzer reads, in dB relative to a signal tone, where a correction of that power
	// and phase meets the residual.
	static double Read(Complex residual, double power, double phase)
	{
		Complex sum = residual + Complex.FromPolarCoordinates(Math.Pow(10, power/20), phase);
		return 10*Math.Log10(sum.Magnitude*sum.Magnitude + 1e-30);
	}

	[Fact]
	public void ProbesFindAndCancelAResidualOfNegativePhase()
	{
		Complex residual = Complex.FromPolarCoordinates(0.1, -0.7);
		double l0 = Read(residual, -1000, 0);
		double power = NPRIP.CalculateProbe1Power(l0);
		double l1 = Read(residual, power, NPRIP.CalculateProbe1Phase(l0));
		double l2 = Read(residual, power, NPRIP.CalculateProbe2Phase(l0, l1));
		double lc = Read(residual, power, NPRIP.CalculateCancelPhase(l0, l1));

		Assert.True(l2 > l0 - 6);
		Assert.True(lc < l0 - 100);
		Assert.Equal(Math.PI - 0.7, NPRIP.CalculateFinalPhase(l0, l1, l2, lc), 6);
		Assert.True(NPRIP.CalculateFinalPower(l0, l1, l2, lc) < l0 - 100);
	}

	[Fact]
	public void ProbeReadingAboveTheTheoryIsClipped()
	{
		// A residual in phase with probe 1 reads 6.02 dB up; noise may take it higher.
		double l0 = -20, l1 = -13.9;
		Assert.Equal(Math.PI, NPRIP.CalculateProbe2Phase(l0, l1));
		Assert.Equal(-1, Math.Cos(NPRIP.CalculateFinalPhase(l0, l1, -200, -200)), 6);
	}
}
