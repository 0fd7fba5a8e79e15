/*
 * Defines an application exception whose only content is a caller-supplied message.
 */
using System;
using Agilent.SYVOTOR.Hardware;

namespace Agilent.SYVOTOR.NPR
{
	public class IncorrectWaveformNameException: ApplicationException
	{
		public IncorrectWaveformNameException(string message): base(message) {}
	}

}
