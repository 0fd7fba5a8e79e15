/*
 * Keeps the signal generator's VISA address and checks whether the instrument at that address can
 * run the measurement. Each public check opens its own connection by address, runs one test and
 * calls GoToLocal. ValidateSupport runs the model, firmware, ARB and license checks in that order
 * and returns the first failure message, or null when all pass. The signal's SelfTest turns that
 * message into an exception.
 */
using System;
using System.IO;
using Agilent.SYVOTOR.Hardware;
using Agilent.TMFramework.InstrumentIO;

namespace Agilent.SYVOTOR.NPR
{
	#region TallalorNPRSignalGenerator
	/// <summary>
	/// Raised for generator connection, support and limit failures; it carries only a message.
	/// </summary>
	public class TallalorNPRSignalGeneratorException : ApplicationException
	{
		public TallalorNPRSignalGeneratorException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// This class represents the Signal Generator (SG) configuration part of the overall NPR measurement setup.
	/// It allows the selection and connection to an SG to be used in the NPR measurement.
	/// </summary>
	public class TallalorNPRSignalGenerator
	{
		internal TallalorNPRSignalGenerator(TallalorNPRProject project)
		{
			this.project = project;
			SetDefaults();
		}

		#region Public methods

		public string Connect(string address)
		{
			SignalGenerator.ValidateSupportDelegate validateSupport = new SignalGenerator.ValidateSupportDelegate(ValidateSupport);
			// ValidateSupport is passed in as the support check, and the flag is true here, unlike
			// the other calls in these files. A null connection returns null, not an exception.
			SignalGenerator sg = SignalGenerator.Connect(address, validateSupport, true);
			if (sg == null) return null;

			sg.GoToLocal();

			return sg.ResourceName;
		}

		/// <summary>
		/// Stop playback of the currently playing signal.
		/// </summary>
		public void Stop()
		{
			SignalGenerator sg = null;
			try {
				sg = SignalGenerator.Connect(project.SignalGenerator.Address, null, false);
			} catch {
				throw new TallalorNPRSignalGeneratorException("Unable to connect to Signal Generator");				
			}
			if (sg == null) throw new TallalorNPRSignalGeneratorException("Unable to connect to Signal Generator");
			// RF output is switched off before the ARB is stopped.
			sg.RFOutputEnabled = false;
			sg.ArbEnabled = false;
			sg.GoToLocal();
		}

		public void TestIO()
		{
			Instrument inst = new Instrument(Address);
			// *IDN? is the standard SCPI identity query. Its reply is discarded, so this only
			// confirms that the query completes without an exception.
			inst.Query("*IDN?");
		}

		public bool IsModelSupported()
		{
			SignalGenerator sg = SignalGenerator.Connect(Address, null, false);
			// A failed connection reports false instead of throwing; the same holds for the other
			// has-checks below.
			if (sg == null) return false;
			bool retVal = IsModelSupported(sg);
			sg.GoToLocal();
			return retVal;
		}

		public bool HasCompatibleFirmware()
		{
			SignalGenerator sg = SignalGenerator.Connect(Address, null, false);
			if (sg == null) return false;
			bool retVal = HasCompatibleFirmware(sg);
			sg.GoToLocal();
			return retVal;
		}

		public bool HasARB()
		{
			SignalGenerator sg = SignalGenerator.Connect(Address, null, false);
			if (sg == null) return false;
			bool retVal = sg.HasArb();
			sg.GoToLocal();
			return retVal;
		}

		public bool HasSoftwareOption()
		{
			SignalGenerator sg = SignalGenerator.Connect(Address, null, false);
			if (sg == null) return false;
			bool retVal = HasSoftwareOption(sg);
			sg.GoToLocal();
			return retVal;
		}

		#endregion

		#region Public params

		public string Address {
			get { return address; }
			set {
				// Null is accepted and means no address. A non-null value must pass the VISA
				// resource-name check, and an invalid value leaves the old address unchanged.
				if (value != null && !VisaResourceName.IsValid(value)) {
					throw new ArgumentException("Invalid Signal Generator address");
				}

				if (!Object.Equals(address, value)) {
					address = value;
				}
			}
		}

		#endregion


		#region Package private methods

		internal void Save(BinaryWriter writer)
		{
			// A null address is written as an empty string, and read back as null.
			writer.Write(address != null ? address : "");
		}

		internal void Load(BinaryReader reader, int version)
		{
			address = reader.ReadString();
			// An empty string read back becomes null, matching how Save writes a null address.
			if (address.Length == 0) address = null;
		}

		internal void SetDefaults()
		{
			// VISA resource on GPIB interface 0 at primary address 19.
			address = "GPIB0::19::INSTR";
		}

		#endregion

		#region Internal methods

		internal string ValidateSupport(SignalGenerator sg)
		{
			if (!IsModelSupported(sg)) {
				return "Signal Generator is not a supported model.";
			}

			if (!HasCompatibleFirmware(sg)) {
				return "Signal Generator does not have minimum required firmware version.";
			}

			if (!sg.HasArb()) {
				return "Signal Generator does not have an ARB.";
			}

			if (!HasSoftwareOption(sg)) {
				return "Signal Generator does not have a license to run this software.";
			}

			return null;
		}

		#endregion

		#region Private methods

		private bool IsModelSupported(SignalGenerator sg)
		{
			if (sg == null) return false;
			if (sg.IsPVSGC()) return true;
			if (sg.IsEVSGC()) {
				return true;
			}

			return false;
		}

		private bool HasCompatibleFirmware(SignalGenerator sg)
		{
			if (sg == null) return false;
			if (sg.IsPVSGC()) {
				// Each model has its own minimum firmware, and a non-negative comparison result is
				// accepted. Both branches apply the same test.
				return sg.CompareFirmware("C.03.07") >= 0;
			} 
			if (sg.IsEVSGC()) {
				return !(sg.CompareFirmware("C.03.20") < 0);
			}
			return false;
		}

		private bool HasSoftwareOption(SignalGenerator sg)
		{
			if (sg == null) return false;
			// Requires option "421" on the instrument.
			return sg.HasOption("421");
		}

		#endregion


		#region Private members

		private string address;

		private TallalorNPRProject project = null;

		#endregion
	}
	#endregion
}
