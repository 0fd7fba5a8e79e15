/*
 * Drives the module end to end on the simulated bench: prints the default signal's noise bandwidth
 * and CCDF, tries a bad waveform name, and saves the project to the temp folder and reopens it. It
 * then connects both instruments, runs the system checks, plays the signal, and verifies and
 * applies corrections. Steps that may throw go through Try, so a refusal prints its message and
 * the run goes on.
 */
using System;
using System.IO;
using Agilent.SYVOTOR.NPR;

// A client of the module on the stand-in bench of stubs/: defines the signal, keeps it in a
// project file, and runs the jobs that reach the instruments.
class Program
{
	static void Main()
	{
		TallalorNPRProject project = new TallalorNPRProject();
		Console.WriteLine("Noise bandwidth: " + project.Signal.NoiseBandwidth + " Hz");
		double[] ccdf = project.Signal.ComputeCCDF(1.0);
		for (int i = 0; i < ccdf.Length; i++)
		{
			Console.WriteLine("CCDF at " + i + " dB: " + ccdf[i]);
		}

		Try("Waveform name \"bad name\"", delegate { project.Signal.WaveformName = "bad name"; });

		string file = Path.Combine(Path.GetTempPath(), "example.npr");
		project.SaveAs(file);
		project.Open(file);
		Console.WriteLine("Saved and opened " + file);

		// Not wrapped in Try, because the analyzer needs no licence option.
		Console.WriteLine("Spectrum Analyzer: " + project.SpectrumAnalyzer.Connect(project.SpectrumAnalyzer.Address));
		// Without option 421 on the bench generator, this Connect throws the licence message.
		Try("Signal Generator", delegate { Console.WriteLine("Signal Generator: " + project.SignalGenerator.Connect(project.SignalGenerator.Address)); });
		Console.WriteLine("RF connection: " + project.SpectrumAnalyzer.HasRFConnection());
		Console.WriteLine("RF reference: " + project.SpectrumAnalyzer.HasRFReference());

		Try("Download and play", delegate { project.Signal.DownloadAndPlay(); Console.WriteLine("Playing"); });
		Try("Verify", delegate { Print(project.Corrections.Verify()); });
		Try("Apply", delegate { Print(project.Corrections.Apply()); });
	}

	delegate void Step();

	static void Try(string name, Step step)
	{
		try
		{
			step();
		}
		catch (Exception e)
		{
			Console.WriteLine(name + " refused: " + e.Message);
		}
	}

	static void Print(TallalorNPRPerformance result)
	{
		Console.WriteLine("Succeeded: " + result.Succeeded);
		for (int i = 0; i < result.Count; i++)
		{
			Console.WriteLine("  " + result.GetFrequency(i) + " Hz: " + result.GetPower(i) + " dB");
		}
	}
}
