/*
 * Defines two command entry types that differ from GenericCommandEntry only in the element name
 * they pass to its constructor, "unix" or "windows". Each has a form without environment variables
 * and a form that forwards a custom variable list.
 */
namespace Melmedex.Rsm.Client.CommandsXml
{
	public class UnixCommandEntry : GenericCommandEntry
	{
		private const string UnixElementName = ( "unix" );

		/// <summary>
		/// With no environment variables given, the fourth base argument is the literal true;
		/// GenericCommandEntry decides what that flag means.
		/// </summary>
		public UnixCommandEntry( string appPath, string args )
			: base( UnixElementName, appPath, args, true )
		{
		}

		public UnixCommandEntry( string appPath, string args, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> customEnvironmentVars )
			: base( UnixElementName, appPath, args, customEnvironmentVars )
		{
		}
	}

	public class WindowsCommandEntry : GenericCommandEntry
	{
		private const string WindowsElementName = ( "windows" );

		public WindowsCommandEntry( string appPath, string args )
			: base( WindowsElementName, appPath, args, true )
		{
		}

		public WindowsCommandEntry( string appPath, string args, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> customEnvironmentVars )
			: base( WindowsElementName, appPath, args, customEnvironmentVars )
		{
		}
	}
}
