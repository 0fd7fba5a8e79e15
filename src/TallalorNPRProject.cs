using System;
using System.IO;
using Agilent.TMFramework.DataAnalysis;

namespace Agilent.SYVOTOR.NPR
{
	public class IncorrectFileFormatException: ApplicationException
	{
		public IncorrectFileFormatException(string message): base(message) {}
	}

	/// <summary>
	/// Provides the primary interface for the NPR SSP module.
	/// Clients begin by instantiating a new Project.
	/// </summary>
	public class TallalorNPRProject
	{
		/// <summary>
		/// Written first in every file and checked on Open together with version 1.
		/// </summary>
		private const string fileID = "NPR";

		TallalorNPRSignal nprSignal = null;
		TallalorNPRCorrections nprCorrections = null;
		TallalorNPRSignalGenerator nprSignalGenerator = null;
		TallalorNPRSpectrumAnalyzer nprSpectrumAnalyzer = null;

		string filename = "Untitled.npr";

		public TallalorNPRProject()
		{
			nprSignal = new TallalorNPRSignal(this);
			nprCorrections = new TallalorNPRCorrections(this);
			nprSignalGenerator = new TallalorNPRSignalGenerator(this);
			nprSpectrumAnalyzer = new TallalorNPRSpectrumAnalyzer(this);
		}

		/// <summary>
		/// Resets the current project to the default conditions.
		/// </summary>
		public void New()
		{
			filename = "Untitled.npr";
			nprSignal.SetDefaults();
			nprCorrections.SetDefaults();
			nprSignalGenerator.SetDefaults();
			nprSpectrumAnalyzer.SetDefaults();
		}

		/// <summary>
		/// Opens and loads the current project from a saved file.
		/// </summary>
		public void Open(string filename)
		{
			// Loading goes into a throwaway project, so a bad file leaves the current settings
			// unchanged.
			TallalorNPRProject proj = new TallalorNPRProject();
			FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read);
			BinaryReader reader = new BinaryReader(stream);

			try
			{
				string id = reader.ReadString();
				// Any mismatch, including an unknown version, is reported as
				// IncorrectFileFormatException by the catch below.
				if (id != fileID) throw new Exception();
				int version = reader.ReadInt32();
				if (version != 1) throw new Exception();
				proj.Signal.Load(reader, version);
				proj.Corrections.Load(reader, version);
				proj.SignalGenerator.Load(reader, version);
				proj.SpectrumAnalyzer.Load(reader, version);
				
				// The loaded parts still hold their own throwaway project as owner, not this
				// instance.
				nprSignal = proj.Signal;
				nprCorrections = proj.Corrections;
				nprSignalGenerator = proj.SignalGenerator;
				nprSpectrumAnalyzer = proj.SpectrumAnalyzer;
				this.filename = filename;
			}
			catch (Exception)
			{
				throw new IncorrectFileFormatException("Invalid Noise Power Ratio file");
			}
			finally
			{
				reader.Close();
			}
		}

		/// <summary>
		/// Saves the current project in a file using the name from the last
		/// Open or SaveAs method.
		/// </summary>
		public void Save()
		{
			SaveAs(filename);
		}

		/// <summary>
		/// Saves the current project in the specified file. If the specified filename
		/// does not have the suffix ".npr", this suffix is appended to the specified
		/// name.
		/// </summary>
		/// <param name="filename">The name of the file in which to save the
		/// current project</param>
		public void SaveAs(string filename)
		{
			// Appends the suffix unless the name already ends in .npr, case-insensitively; "a.NPR"
			// is kept while "a.npr.bak" becomes "a.npr.bak.npr".
			if (!filename.ToLower().EndsWith(".npr"))
			{
				filename = filename + ".npr";
			}
			FileStream stream = new FileStream(filename, FileMode.Create);
			BinaryWriter writer = new BinaryWriter(stream);
			try
			{
				// Section order must match the order read in Open.
				writer.Write(fileID);
				writer.Write(1);

				nprSignal.Save(writer);
				nprCorrections.Save(writer);
				nprSignalGenerator.Save(writer);
				nprSpectrumAnalyzer.Save(writer);
			}
			finally
			{
				writer.Close();
			}

			this.filename = filename;
		}

		/// <summary>
		/// Gets the current project's signal specification
		/// </summary>
		public TallalorNPRSignal Signal
		{
			get {return nprSignal;}
		}

		/// <summary>
		/// Gets the current project's baseband signal generator configuration
		/// </summary>
		public TallalorNPRSignalGenerator SignalGenerator
		{
			get {return nprSignalGenerator;}
		}

		/// <summary>
		/// Gets the current project's spectrum analyzer configuration
		/// </summary>
		public TallalorNPRSpectrumAnalyzer SpectrumAnalyzer
		{
			get {return nprSpectrumAnalyzer;}
		}

		/// <summary>
		/// Gets the current project's corrections
		/// </summary>
		public TallalorNPRCorrections Corrections
		{
			get {return nprCorrections;}
		}

	}
}
