/*
 * Exception for spectrum analyzer support, range and connection failures; it carries only a
 * message.
 */
using System;

namespace Agilent.SYVOTOR.NPR
{
	#region TallalorNPRSpectrumAnalyzerException
	public class TallalorNPRSpectrumAnalyzerException : ApplicationException
	{
		public TallalorNPRSpectrumAnalyzerException(string message) : base(message)
		{
		}

	}
	#endregion
}
