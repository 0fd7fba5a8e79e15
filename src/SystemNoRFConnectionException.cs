/*
 * An ApplicationException subtype whose only constructor passes its message to the base.
 */
using System;

namespace Agilent.SYVOTOR.NPR
{
	#region SystemNoRFConnectionException
	public class SystemNoRFConnectionException : ApplicationException
	{
		public SystemNoRFConnectionException(string message) : base(message)
		{
		}

	}
	#endregion
}
