using System;
using System.IO;
using Agilent.SYVOTOR.NPR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProjectFileTests
{
	[Fact]
	public void SavedProjectOpensWithTheSameValues()
	{
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".npr");
		TallalorNPRProject project = new TallalorNPRProject();
		project.Signal.ToneCount = 401;
		project.Signal.WaveformName = "Saved";
		project.Corrections.DesiredSuppression = 40;
		project.SpectrumAnalyzer.Address = "GPIB0::7::INSTR";
		project.SaveAs(file);

		TallalorNPRProject opened = new TallalorNPRProject();
		opened.Open(file);
		File.Delete(file);

		Assert.Equal(401, opened.Signal.ToneCount);
		Assert.Equal("Saved", opened.Signal.WaveformName);
		Assert.Equal(40, opened.Corrections.DesiredSuppression);
		Assert.Equal("GPIB0::7::INSTR", opened.SpectrumAnalyzer.Address);
	}
}
