/*
 * Holds a fixed four-part version string as a compile-time constant.
 */
using System;
namespace Agilent.SYVOTOR.NPR
{
    internal class AppVersionInfo
    {
        public const string Version = "1.0.43.0";
    }
}
