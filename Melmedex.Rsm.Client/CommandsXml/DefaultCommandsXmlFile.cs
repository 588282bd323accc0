namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Writes a commands.xml file with the specified commands for Windows and Linux.
    /// </summary>
    /// <remarks>Use this class if your job uses the same commands on both platforms.</remarks>
    public class DefaultCommandsXmlFile : CommandsXmlFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultCommandsXmlFile" /> class.
        /// </summary>
        public DefaultCommandsXmlFile(string jobName, WindowsCommandEntry windowsEntry, UnixCommandEntry unixEntry)
            : base(jobName)
        {
            // A null entry leaves that platform out entirely, so a job can target Windows only or
            // Linux only.
            if (windowsEntry != null)
            {
                // The Windows values are tagged with the AllWindows platform filter, so they apply
                // only on winx64.
                Applications.Add(new Application(windowsEntry.AppPath, Platforms.AllWindows));
                Arguments.Add(new Argument(windowsEntry.Args, Platforms.AllWindows));
                foreach (var envVar in windowsEntry.EnvironmentVariables)
                    EnvironmentVariables.Add(new EnvironmentVariable(envVar.Key, envVar.Value, Platforms.AllWindows));
            }

            if (unixEntry != null)
            {
                // The Linux values are tagged with the AllLinux platform filter, so they apply
                // only on linx64.
                Applications.Add(new Application(unixEntry.AppPath, Platforms.AllLinux));
                Arguments.Add(new Argument(unixEntry.Args, Platforms.AllLinux));
                foreach (var envVar in unixEntry.EnvironmentVariables)
                    EnvironmentVariables.Add(new EnvironmentVariable(envVar.Key, envVar.Value, Platforms.AllLinux));
            }
        }

        /// <summary>
        /// neutralEntry must not be null; it is dereferenced directly. Its values are tagged with
        /// both platform codes.
        /// </summary>
        public DefaultCommandsXmlFile(string jobName, NeutralCommandEntry neutralEntry)
            : base(jobName)
        {
            Applications.Add(new Application(neutralEntry.AppPath, Platforms.AllPlatforms));
            Arguments.Add(new Argument(neutralEntry.Args, Platforms.AllPlatforms));
            foreach (var envVar in neutralEntry.EnvironmentVariables)
                EnvironmentVariables.Add(new EnvironmentVariable(envVar.Key, envVar.Value, Platforms.AllPlatforms));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultCommandsXmlFile" /> class with
        /// specified Windows and Linux versions of the application and the command line arguments
        /// </summary>
        public DefaultCommandsXmlFile(string jobName, string winAppPath, string winArgs, string unixAppPath, string unixArgs)
            : this(jobName, new WindowsCommandEntry(winAppPath, winArgs), new UnixCommandEntry(unixAppPath, unixArgs))
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultCommandsXmlFile" /> class for the specified 
        /// Windows and Linux applications with common command line arguments
        /// </summary>
        public DefaultCommandsXmlFile(string jobName, string winAppPath, string unixAppPath, string commonArgs)
            : this(jobName, new WindowsCommandEntry(winAppPath, commonArgs), new UnixCommandEntry(unixAppPath, commonArgs))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultCommandsXmlFile" /> class for the specified platform independent
        /// application and its arguments.
        /// </summary>
        public DefaultCommandsXmlFile(string jobName, string appPath, string args) : this(jobName, new NeutralCommandEntry(appPath,args))
        {
        }
    }
}
