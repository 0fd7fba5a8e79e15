/*
 * An ApplicationException subtype whose only constructor passes its message to the base.
 */
using System;

namespace Agilent.SYVOTOR.NPR
{
	#region SystemNoReferenceException
	public class SystemNoReferenceException : ApplicationException
	{
		public SystemNoReferenceException(string message) : base(message)
		{
		}

	}
	#endregion
}
