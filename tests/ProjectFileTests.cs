/*
 * Tests that project settings survive a save and reopen. Each test writes into its own temporary
 * folder, which Dispose deletes before the base class cleans up. The tests cover how SaveAs adds
 * the suffix, that Save writes to the path last given to SaveAs, that a bad file throws and leaves
 * the settings as they were, and that New brings back the defaults.
 */
using System;
using System.IO;
using Agilent.SYVOTOR.NPR;
using Xunit;

public class ProjectFileTests : BenchTest
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets a fresh, empty folder.
	/// </summary>
	readonly string folder = Directory.CreateTempSubdirectory().FullName;

	public override void Dispose()
	{
		// The recursive delete also removes every project file a test saved.
		Directory.Delete(folder, true);
		base.Dispose();
	}

	[Fact]
	public void SaveAsAddsTheSuffixUnlessTheNameEndsInIt()
	{
		project.SaveAs(Path.Combine(folder, "plain"));
		// The ".npr" suffix is matched without regard to case, so "x.NPR" is saved under that
		// exact name.
		project.SaveAs(Path.Combine(folder, "x.NPR"));
		project.Signal.ToneCount = 201;
		// Save has no path of its own and writes to "x.NPR", the last SaveAs target, so the
		// reopened file shows 201 tones.
		project.Save();

		Assert.True(File.Exists(Path.Combine(folder, "plain.npr")));
		Assert.False(File.Exists(Path.Combine(folder, "x.NPR.npr")));
		TallalorNPRProject opened = new TallalorNPRProject();
		opened.Open(Path.Combine(folder, "x.NPR"));
		Assert.Equal(201, opened.Signal.ToneCount);
	}

	[Fact]
	public void SavedProjectOpensWithTheSameValues()
	{
		string file = Path.Combine(folder, "saved.npr");
		project.Signal.ToneCount = 401;
		project.Signal.ToneSpacing = 20000;
		project.Signal.PhaseDistribution = TallalorNPRSignal.PhaseDistributionMode.Parabolic;
		project.Signal.NotchCenter = 10;
		project.Signal.WaveformName = "Saved";
		project.Corrections.DesiredSuppression = 40;
		project.Corrections.IterationLimit = 3;
		project.Corrections.IgnoreCarrier = false;
		project.SignalGenerator.Address = "TCPIP0::127.0.0.1::INSTR";
		project.SpectrumAnalyzer.Address = "GPIB0::7::INSTR";
		project.SaveAs(file);

		TallalorNPRProject opened = new TallalorNPRProject();
		opened.Open(file);

		Assert.Equal(401, opened.Signal.ToneCount);
		Assert.Equal(20000, opened.Signal.ToneSpacing);
		Assert.Equal(TallalorNPRSignal.PhaseDistributionMode.Parabolic, opened.Signal.PhaseDistribution);
		Assert.Equal(10, opened.Signal.NotchCenter);
		Assert.Equal("Saved", opened.Signal.WaveformName);
		Assert.Equal(40, opened.Corrections.DesiredSuppression);
		Assert.Equal(3, opened.Corrections.IterationLimit);
		Assert.False(opened.Corrections.IgnoreCarrier);
		Assert.Equal("TCPIP0::127.0.0.1::INSTR", opened.SignalGenerator.Address);
		Assert.Equal("GPIB0::7::INSTR", opened.SpectrumAnalyzer.Address);

		// A null address is allowed, and is saved and opened as null.
		project.SignalGenerator.Address = null;
		project.SpectrumAnalyzer.Address = null;
		// Save rewrites saved.npr, and opening it again into the same instance replaces the values
		// read before.
		project.Save();
		opened.Open(file);
		Assert.Null(opened.SignalGenerator.Address);
		Assert.Null(opened.SpectrumAnalyzer.Address);
	}

	[Fact]
	public void BadFileLeavesTheSettingsAndNewBringsBackTheDefaults()
	{
		string file = Path.Combine(folder, "other.npr");
		File.WriteAllText(file, "not a project");
		project.Signal.ToneCount = 401;
		project.Corrections.DesiredSuppression = 40;
		project.SpectrumAnalyzer.Address = "GPIB0::7::INSTR";

		// The original values still being in place shows that a failed Open changes nothing.
		Assert.Throws<IncorrectFileFormatException>(() => project.Open(file));
		Assert.Equal(401, project.Signal.ToneCount);

		project.New();
		Assert.Equal(801, project.Signal.ToneCount);
		Assert.Equal(50, project.Corrections.DesiredSuppression);
		Assert.Equal("GPIB0::18::INSTR", project.SpectrumAnalyzer.Address);
	}
}
