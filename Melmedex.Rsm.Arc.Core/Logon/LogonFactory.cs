/*
 * Picks the logon implementation for the running operating system: a Unix platform ID gives a
 * LinuxLogon, and every other platform ID falls through to WindowsLogon.
 */
using System;
using Melmedex.Rsm.Utilities.Logon;

namespace Melmedex.Rsm.Arc.Core.Logon
{
    public static class LogonFactory
    {
        public static GenericLogon CreateLogonForCurrentPlatform()
        {
            // figure out what platform we're on, then instantiate the right logon
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                {
                    return new LinuxLogon();
                }
                default:
                {
                    return new WindowsLogon();
                }
            }
        }
    }
}
