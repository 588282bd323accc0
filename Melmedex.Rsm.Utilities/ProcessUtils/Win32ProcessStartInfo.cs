using System;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Melmedex.Rsm.Utilities.ProcessUtils;

/// <summary>
/// Pairs a standard start info with a redirection mode and a Win32 login token; the token starts as
/// zero, meaning none set.
/// </summary>
internal class Win32ProcessStartInfo
{
    IntPtr token;                       // SafeTokenHandle;  //value set by the user to login under
    ProcessStartInfo psi;               // The default start info data
    RedirectionMode redirectMode;		// determines whether or not all 4 standard streams should be redirected or just some

	public Win32ProcessStartInfo(ProcessStartInfo startInformation)
    {
        token = IntPtr.Zero;
		psi = startInformation;
        //Quote the start path in case file path has embedded white space
        psi.FileName = String.Format("\"{0}\"", psi.FileName);
    }

	//Controls how to redirect the child process streams: foe example wether or not
	//to redirect the streams at all and when (synchonously or asynchrounously)
	public RedirectionMode RedirectionMode
	{
		get { return redirectMode; }
		internal set { redirectMode = value; }
	}

	/// <summary>
	/// True only for the asynchronous mode; every other mode counts as not asynchronous.
	/// </summary>
	public bool IsAsyncRedirection
	{
		get { return redirectMode == RedirectionMode.AsyncRedirectionMode; }
	}

    //The login token obtianed from Win32 C apis
    public IntPtr hToken
    {
        get { return token; }
        internal set { token = value; }
	}

	//The ProcessStartInfo object used to lauch processes
	public ProcessStartInfo ProcessStartInfo
	{
		get { return psi; }
	}
}
