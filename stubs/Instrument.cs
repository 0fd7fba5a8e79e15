// Stand-in for the maker's instrument framework (Agilent.TMFramework.InstrumentIO): a plain I/O
// session, here to one of the two simulated bench instruments.
using System;
using Agilent.SYVOTOR.Hardware;

namespace Agilent.TMFramework.InstrumentIO
{
	public class Instrument
	{
		private BenchInstrument target;

		public Instrument(string address)
		{
			target = BenchInstrument.At(address);
			if (target == null)
			{
				throw new ApplicationException("No instrument answers at " + address);
			}
		}

		/// <summary>
		/// Answers "*IDN?" with "maker,model,serial,firmware".
		/// </summary>
		public string Query(string command)
		{
			if (command.Trim().ToUpper() != "*IDN?")
			{
				throw new ApplicationException("Query not understood: " + command);
			}
			return "Simulated bench," + target.Model + "," + target.SerialNumber + "," + target.Firmware;
		}
	}
}
