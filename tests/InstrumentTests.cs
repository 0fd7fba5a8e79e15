/*
 * Checks the generator and analyzer wrappers against the shared bench singletons: the licence gate
 * on Connect, the order in which unsupported hardware is refused, address syntax and I/O, and the
 * system check of cable and reference. BenchTest.Dispose puts back any bench fields changed here.
 */
using System;
using Agilent.SYVOTOR.Hardware;
using Agilent.SYVOTOR.NPR;
using Xunit;

public class InstrumentTests : BenchTest
{
	[Fact]
	public void GeneratorConnectNeedsTheLicence()
	{
		TallalorNPRSignalGenerator sg = project.SignalGenerator;
		Assert.Equal(NoLicence, Assert.Throws<ApplicationException>(() => sg.Connect(sg.Address)).Message);
		Assert.False(sg.HasSoftwareOption());

		Licence();
		Assert.True(sg.HasSoftwareOption());
		// Addresses match case-insensitively, and the bench's own spelling comes back.
		Assert.Equal("GPIB0::19::INSTR", sg.Connect("gpib0::19::instr"));
		// No instrument answers there, so Connect returns null instead of throwing.
		Assert.Null(sg.Connect("GPIB0::5::INSTR"));
	}

	[Fact]
	public void GeneratorIsRefusedInValidateSupportOrder()
	{
		TallalorNPRSignalGenerator sg = project.SignalGenerator;
		Licence();
		generator.Model = "XYZ";
		generator.Firmware = "C.03.10";
		// Model, firmware and ARB all fail at once; the messages below show that the model is
		// checked first, then the firmware, then the ARB.
		generator.Options = "421";
		Assert.False(sg.IsModelSupported());
		Assert.Equal("Signal Generator is not a supported model.", Refusal(sg));

		generator.Model = "EVSGC";
		Assert.True(sg.IsModelSupported());
		Assert.False(sg.HasCompatibleFirmware());
		Assert.Equal("Signal Generator does not have minimum required firmware version.", Refusal(sg));

		// Each family has its own minimum firmware.
		generator.Model = "PVSGC";
		// C.03.10 is enough for PVSGC, but the options hold only 421, with neither 601 nor 602, so
		// there is no ARB.
		Assert.True(sg.HasCompatibleFirmware());
		Assert.False(sg.HasARB());
		Assert.Equal("Signal Generator does not have an ARB.", Refusal(sg));
	}

	[Fact]
	public void GeneratorAddressAndIO()
	{
		TallalorNPRSignalGenerator sg = project.SignalGenerator;
		sg.TestIO();
		Assert.Equal("Invalid Signal Generator address", Assert.Throws<ArgumentException>(() => sg.Address = "bogus").Message);
		// The address has valid VISA syntax, but nothing answers there, so opening the I/O session
		// throws.
		sg.Address = "GPIB0::5::INSTR";
		Assert.ThrowsAny<Exception>(() => sg.TestIO());
	}

	[Fact]
	public void AnalyzerChecks()
	{
		TallalorNPRSpectrumAnalyzer sa = project.SpectrumAnalyzer;
		sa.TestIO();
		Assert.Equal("GPIB0::18::INSTR", sa.Connect(sa.Address));
		Assert.Equal("Invalid Spectrum Analyzer address", Assert.Throws<ArgumentException>(() => sa.Address = "bogus").Message);

		analyzer.Firmware = "A.04.00";
		Assert.False(sa.HasCompatibleFirmware());
		Assert.Equal("Spectrum Analyzer does not have minimum required firmware version.",
			Assert.Throws<ApplicationException>(() => sa.Connect(sa.Address)).Message);
		// The firmware is still too old, yet the model refusal is reported, so the model is
		// checked first.
		analyzer.Model = "ESA";
		Assert.False(sa.IsModelSupported());
		Assert.Equal("Spectrum Analyzer is not a supported model.",
			Assert.Throws<ApplicationException>(() => sa.Connect(sa.Address)).Message);
	}

	[Fact]
	public void SystemCheckFindsTheCableAndTheReferenceAndRestoresTheGenerator()
	{
		Licence();
		project.Signal.DownloadAndPlay();
		Segment playing = generator.PlayingSegment;
		TallalorNPRSpectrumAnalyzer sa = project.SpectrumAnalyzer;

		Assert.True(sa.HasRFConnection());
		Assert.True(sa.HasRFReference());
		// The checks leave the same segment playing, with the ARB and RF output on.
		Assert.Same(playing, generator.PlayingSegment);
		Assert.True(generator.ArbEnabled && generator.RFOutputEnabled);

		// The bench has no mixer, so a shifted signal is not found.
		project.Signal.FrequencyShift = 1e7;
		Assert.False(sa.HasRFConnection());
		project.Signal.FrequencyShift = 0;

		analyzer.RFExternalReference = false;
		Assert.True(sa.HasRFConnection());
		Assert.False(sa.HasRFReference());
	}

	static string Refusal(TallalorNPRSignalGenerator sg)
	{
		return Assert.Throws<ApplicationException>(() => sg.Connect(sg.Address)).Message;
	}
}
