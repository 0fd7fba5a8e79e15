// Stand-in for the maker's hardware driver library (Agilent.SYVOTOR.Hardware): what the two
// simulated bench instruments, SignalGenerator.Bench and SpectrumAnalyzer.Bench, have in common.
using System;

namespace Agilent.SYVOTOR.Hardware
{
	public abstract class BenchInstrument
	{
		// Public fields, so that a test can change the bench.
		public string Model;
		public string Firmware;
		public string SerialNumber;
		public bool RFExternalReference;

		private string resourceName;

		protected BenchInstrument(string resourceName, string model, string firmware, string serialNumber, bool rfExternalReference)
		{
			this.resourceName = resourceName;
			Model = model;
			Firmware = firmware;
			SerialNumber = serialNumber;
			RFExternalReference = rfExternalReference;
		}

		public string ResourceName
		{
			get {return resourceName;}
		}

		public void GoToLocal()
		{
		}

		/// <summary>
		/// Ordinal compare of revision strings such as C.03.07: below 0, 0 or above 0.
		/// </summary>
		public int CompareFirmware(string version)
		{
			return string.CompareOrdinal(Firmware, version);
		}

		/// <summary>
		/// The bench instrument that answers at the address, or null.
		/// </summary>
		internal static BenchInstrument At(string address)
		{
			if (SignalGenerator.Bench.Answers(address)) return SignalGenerator.Bench;
			if (SpectrumAnalyzer.Bench.Answers(address)) return SpectrumAnalyzer.Bench;
			return null;
		}

		/// <summary>
		/// Whether this instrument answers at the address; where it does not, false when
		/// nullIfAbsent is true, else an exception.
		/// </summary>
		protected bool Reached(string address, bool nullIfAbsent)
		{
			if (Answers(address)) return true;
			if (nullIfAbsent) return false;
			throw new ApplicationException("No instrument answers at " + address);
		}

		protected static void Refuse(string reason)
		{
			if (reason != null) throw new ApplicationException(reason);
		}

		private bool Answers(string address)
		{
			return string.Compare(resourceName, address, true) == 0;
		}
	}
}
