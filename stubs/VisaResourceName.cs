// Stand-in for the maker's instrument framework (Agilent.TMFramework.InstrumentIO): the syntax
// check of VISA resource names (GPIB, TCPIP INSTR and SOCKET, USB and ASRL), case-insensitive.
using System.Text.RegularExpressions;

namespace Agilent.TMFramework.InstrumentIO
{
	public class VisaResourceName
	{
		private static readonly Regex syntax = new Regex(
			@"^(GPIB\d*::\d+(::\d+)?(::INSTR)?"
			+ @"|TCPIP\d*::[^:\s]+(::[^:\s]+)?(::INSTR)?"
			+ @"|TCPIP\d*::[^:\s]+::\d+::SOCKET"
			+ @"|USB\d*::(0x[0-9A-F]+|\d+)::(0x[0-9A-F]+|\d+)::[^:\s]+(::\d+)?(::INSTR)?"
			+ @"|ASRL\d*(::INSTR)?)$",
			RegexOptions.IgnoreCase);

		public static bool IsValid(string resourceName)
		{
			return syntax.IsMatch(resourceName);
		}
	}
}
