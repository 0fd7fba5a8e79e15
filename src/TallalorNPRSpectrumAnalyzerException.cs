using System;

namespace Agilent.SYVOTOR.NPR
{
	#region TallalorNPRSpectrumAnalyzer
	public class TallalorNPRSpectrumAnalyzerException : ApplicationException
	{
		public TallalorNPRSpectrumAnalyzerException(string message) : base(message)
		{
		}

	}
	#endregion
}
