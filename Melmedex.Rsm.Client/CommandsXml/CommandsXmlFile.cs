using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Melmedex.Rsm.Client.CommandsXml
{
	/// <summary>
	/// Represents the contents of a commands.xml file
	/// </summary>
	public class CommandsXmlFile
	{
		private readonly Redirect _redirect;
		private readonly string _jobName;
		private readonly string _cores;
		private readonly SynchronousExecution _sync;
		private readonly List<Application> _applications;
		private readonly List<EnvironmentVariable> _environmentVariables;
		private readonly List<Argument> _arguments;
		private readonly bool _distributed;
		private readonly bool _exclusive;
		private readonly long _memoryPerCore;
		private readonly bool _allowLocalScratchOnWindows;

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="sync">Job synchronization</param>
		/// <param name="cores">Number of cores to solve on</param>
		/// <param name="distributed">Whether or not job solves on multiple machines or not</param>
		/// <param name="exclusive">Specifies that nodes should be allotted exclusively or not</param>
		/// <param name="memoryPerCore">the memory (in kB) per core required. The value 0 means no memory is required.</param>
		/// <param name="allowLocalScratchOnWindows">Whether or not jobs should be allowed to use LocalScratch folder on Windows Executor</param>
		/// <param name="redirect">How to direct the output for the job</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, SynchronousExecution sync, string cores, bool distributed, bool exclusive, long memoryPerCore,
								bool allowLocalScratchOnWindows, Redirect redirect, IEnumerable<Application> applications,
														IEnumerable<Argument> arguments, IEnumerable<EnvironmentVariable> environmentVariables)
		{
			_jobName = jobName;
			_sync = sync;
			_cores = cores;
			_redirect = redirect;
			_applications = applications.ToList();
			_environmentVariables = environmentVariables.ToList();
			_arguments = arguments.ToList();
			_distributed = distributed;
			_exclusive = exclusive;
			_memoryPerCore = memoryPerCore;
			_allowLocalScratchOnWindows = allowLocalScratchOnWindows;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="sync">Job synchronization</param>
		/// <param name="cores">Number of cores to solve on</param>
		/// <param name="distributed">Whether or not job solves on multiple machines or not</param>
		/// <param name="exclusive">Specifies that nodes should be allotted exclusively or not</param>
		/// <param name="memoryPerCore">the memory (in kB) per core required. The value 0 means no memory is required.</param>
		/// <param name="redirect">How to direct the output for the job</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, SynchronousExecution sync, string cores, bool distributed, bool exclusive, long memoryPerCore, 
								Redirect redirect, IEnumerable<Application> applications, 
								IEnumerable<Argument> arguments, IEnumerable<EnvironmentVariable> environmentVariables)
							: this(jobName, sync, cores, distributed, exclusive, memoryPerCore, true, redirect, applications, arguments, environmentVariables)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="sync">Job synchronization</param>
		/// <param name="cores">Number of cores to solve on</param>
		/// <param name="redirect">How to direct the output for the job</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, SynchronousExecution sync, string cores, Redirect redirect, IEnumerable<Application> applications, 
								IEnumerable<Argument> arguments, IEnumerable<EnvironmentVariable> environmentVariables)
							: this(jobName, sync, cores, true, false, 0, redirect, applications, arguments, environmentVariables)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="sync">Job synchronization</param>
		/// <param name="cores">Number of cores to solve on</param>
		/// <param name="redirect">How to direct the output for the job</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, SynchronousExecution sync, int cores, Redirect redirect, IEnumerable<Application> applications, 
								IEnumerable<Argument> arguments, IEnumerable<EnvironmentVariable> environmentVariables)
							: this(jobName, sync, cores.ToString(CultureInfo.InvariantCulture), redirect, applications, arguments, environmentVariables)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, IEnumerable<Application> applications, IEnumerable<Argument> arguments, 
								IEnumerable<EnvironmentVariable> environmentVariables) 
							: this(jobName, SynchronousExecution.WaitForCompletion, String.Empty, Redirect.NoRedirect, applications, arguments, environmentVariables)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="cores">The number of cores to solve the job on</param>
		/// <param name="distributed">Indicates whether to solve the job distributed on multiple machines</param>
		/// <param name="exclusive">Specifies that nodes should be allotted exclusively or not</param>
		/// <param name="memoryPerCore">the memory (in kB) per core required. The value 0 means no memory is required.</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, int cores, bool distributed, bool exclusive, long memoryPerCore, IEnumerable<Application> applications, IEnumerable<Argument> arguments, 
								IEnumerable<EnvironmentVariable> environmentVariables) 
							: this(jobName, SynchronousExecution.WaitForCompletion, cores.ToString(CultureInfo.InvariantCulture), distributed, exclusive, memoryPerCore, Redirect.NoRedirect, applications, arguments, environmentVariables)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="cores">The number of cores to solve the job on</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		/// <param name="environmentVariables">The environment variables that should be set when the applications run</param>
		public CommandsXmlFile(string jobName, int cores, IEnumerable<Application> applications, IEnumerable<Argument> arguments, 
								IEnumerable<EnvironmentVariable> environmentVariables)
							: this(jobName, SynchronousExecution.WaitForCompletion, cores, Redirect.NoRedirect, applications, arguments, environmentVariables)
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="cores">The number of cores to solve the job on</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		public CommandsXmlFile(string jobName, string cores, IEnumerable<Application> applications, IEnumerable<Argument> arguments)
							: this(jobName, SynchronousExecution.WaitForCompletion, cores, Redirect.NoRedirect, applications, arguments, new List<EnvironmentVariable>())
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		public CommandsXmlFile(string jobName, IEnumerable<Application> applications, IEnumerable<Argument> arguments) 
							: this(jobName, SynchronousExecution.WaitForCompletion, String.Empty, Redirect.NoRedirect, applications, arguments, new EnvironmentVariable[0])
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="cores">The number of cores to solve the job on</param>
		/// <param name="applications">applications that should be launched</param>
		/// <param name="arguments">arguments that should be passed when launching the applications</param>
		public CommandsXmlFile(string jobName, int cores, IEnumerable<Application> applications, IEnumerable<Argument> arguments) 
							: this(jobName, SynchronousExecution.WaitForCompletion, cores, Redirect.NoRedirect, applications, arguments, new EnvironmentVariable[0])
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="CommandsXmlFile"/> class
		/// </summary>
		/// <param name="jobName">Name of the job</param>
		/// <param name="applications">applications that should be launched</param>
		public CommandsXmlFile(string jobName, IEnumerable<Application> applications)
							: this(jobName, SynchronousExecution.WaitForCompletion, String.Empty, Redirect.NoRedirect, applications, new Argument[0], new EnvironmentVariable[0])
		{
		}

		internal CommandsXmlFile(string jobName, int cores) : this(jobName, SynchronousExecution.WaitForCompletion, cores, Redirect.NoRedirect, new Application[0], new Argument[0], new EnvironmentVariable[0])
		{
		}

		internal CommandsXmlFile(string jobName) : this(jobName, SynchronousExecution.WaitForCompletion, String.Empty, Redirect.NoRedirect, new Application[0], new Argument[0], new EnvironmentVariable[0])
		{
		}

		/// <summary>
		/// Creates a copy of the specified <see cref="CommandsXmlFile"/>
		/// </summary>
		/// <param name="otherCommandsXmlFile">source of the copy</param>
		protected CommandsXmlFile(CommandsXmlFile otherCommandsXmlFile) : this(otherCommandsXmlFile.JobName, otherCommandsXmlFile._sync, otherCommandsXmlFile.Cores, otherCommandsXmlFile.Distributed, otherCommandsXmlFile.Exclusive, otherCommandsXmlFile.MemoryPerCore, otherCommandsXmlFile.AllowLocalScratchOnWindows, otherCommandsXmlFile.Redirect, otherCommandsXmlFile.Applications, otherCommandsXmlFile.Arguments, otherCommandsXmlFile.EnvironmentVariables)
		{
			if (otherCommandsXmlFile == null)
			{
				throw new ArgumentNullException("otherCommandsXmlFile");
			}
		}

		/// <summary>
		/// Gets the applications to launch.
		/// </summary>
		protected List<Application> Applications
		{
			get { return _applications; }
		}

		/// <summary>
		/// Gets the environment variables to set for applications.
		/// </summary>
		protected List<EnvironmentVariable> EnvironmentVariables
		{
			get { return _environmentVariables; }
		}

		/// <summary>
		/// Gets the arguments to pass when launching the applications.
		/// </summary>
		protected List<Argument> Arguments
		{
			get { return _arguments; }
		}

		/// <summary>
		/// Gets the name of the job.
		/// </summary>
		protected string JobName
		{
			get { return _jobName; }
		}

		/// <summary>
		/// Gets the number of cores to solve the job on.
		/// </summary>
		protected string Cores
		{
			get { return _cores; }
		}

		/// <summary>
		/// Gets how to redirect the job output.
		/// </summary>
		protected Redirect Redirect
		{
			get { return _redirect; }
		}

		/// <summary>
		/// Gets whether or not the job is running synchronously.
		/// </summary>
		protected SynchronousExecution Sync
		{
			get { return _sync; }
		}

		/// <summary>
		/// Gets Whether or not to solve the job distributed on multiple machines or not.
		/// </summary>
		protected bool Distributed
		{
			get { return _distributed; }
		}

		/// <summary>
		/// Gets Whether or not job should run exclusively or not
		/// </summary>
		protected bool Exclusive
		{
			get { return _exclusive; }
		}

		/// <summary>
		/// Gets the memory (in kB) per core required. The value 0 means no memory is required.
		/// </summary>
		protected long MemoryPerCore
		{
			get { return _memoryPerCore; }
		}

		/// <summary>
		/// Gets whether or not jobs should be allowed to use LocalScratch folder on Windows Executor
		/// </summary>
		protected bool AllowLocalScratchOnWindows
		{
			get { return _allowLocalScratchOnWindows; }
		}

		/// <summary>
		/// Deletes the Commands.xml file from the specified directory
		/// </summary>
		/// <param name="directory">directory containing the Commands.xml file to delete.</param>
		public static void CleanupDirectory(string directory)
		{
			if (File.Exists(Path.Combine(directory, "commands.xml")))
			{
				File.Delete(Path.Combine(directory, "commands.xml"));
			}
		}

		/// <summary>
		/// Writes out a commands.xml file in the provided directory.
		/// </summary>
		/// <param name="workingDirectory">the directory to write the file in.</param>
		public void SaveToDirectory(string workingDirectory)
		{
			SaveToDirectory(workingDirectory, "commands.xml");
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var commandsXmlObject = obj as CommandsXmlFile;
			if (commandsXmlObject == null)
			{
				return false;
			}

			if (!commandsXmlObject._jobName.Equals(_jobName, StringComparison.Ordinal))
			{
				return false;
			}

			if (commandsXmlObject._cores != _cores)
			{
				return false;
			}

			if (commandsXmlObject._sync != _sync)
			{
				return false;
			}

			if (commandsXmlObject._redirect != _redirect)
			{
				return false;
			}

			if (commandsXmlObject._exclusive != _exclusive)
			{
				return false;
			}

			if (commandsXmlObject._memoryPerCore != _memoryPerCore)
			{
				return false;
			}

			if (commandsXmlObject._distributed != _distributed)
			{
				return false;
			}

			if (commandsXmlObject._allowLocalScratchOnWindows != _allowLocalScratchOnWindows)
			{
				return false;
			}

			if (commandsXmlObject._applications.Count != _applications.Count)
			{
				return false;
			}

			if (commandsXmlObject._arguments.Count != _arguments.Count)
			{
				return false;
			}

			if (commandsXmlObject._environmentVariables.Count != _environmentVariables.Count)
			{
				return false;
			}

			var thisAppEnumerator = commandsXmlObject._applications.GetEnumerator();
			var otherAppEnumerator = _applications.GetEnumerator();
			while (thisAppEnumerator.MoveNext() && otherAppEnumerator.MoveNext())
			{
				if (thisAppEnumerator.Current != otherAppEnumerator.Current)
				{
					return false;
				}
			}

			var thisArgEnumerator = commandsXmlObject._arguments.GetEnumerator();
			var otherArgEnumerator = _arguments.GetEnumerator();
			while (thisArgEnumerator.MoveNext() && otherArgEnumerator.MoveNext())
			{
				if (thisArgEnumerator.Current != otherArgEnumerator.Current)
				{
					return false;
				}
			}

			var thisEnvVarEnumerator = commandsXmlObject._environmentVariables.GetEnumerator();
			var otherEnvVarEnumerator = _environmentVariables.GetEnumerator();
			while (thisEnvVarEnumerator.MoveNext() && otherEnvVarEnumerator.MoveNext())
			{
				if (thisEnvVarEnumerator.Current != otherEnvVarEnumerator.Current)
				{
					return false;
				}
			}

			return true;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			return GetListHashCode(_applications) + GetListHashCode(_arguments) + GetListHashCode(_environmentVariables) + _cores.GetHashCode() + _jobName.GetHashCode()
					+ _sync.GetHashCode() + _redirect.GetHashCode() + _distributed.GetHashCode() + _exclusive.GetHashCode() + _memoryPerCore.GetHashCode()
					+ _allowLocalScratchOnWindows.GetHashCode();
		}

		private static int GetListHashCode<T>(List<T> items)
		{
			int hash = items.Count;
			foreach (T item in items)
			{
				hash = unchecked(hash * 31 + (item == null ? 0 : item.GetHashCode()));
			}
			return hash;
		}

		internal string SaveToDirectory(string workingDirectory, string commandsXmlFileName)
		{
			var outFile = workingDirectory + Path.DirectorySeparatorChar + commandsXmlFileName;
			if (File.Exists(outFile))
			{
				File.Delete(outFile);
			}
			CreateXElement().Save(outFile);
			return outFile;
		}

		/// <summary>
		/// Gets the XElement that the class would serialize to
		/// </summary>
		/// <returns>The serialized version of the class</returns>
		protected XElement CreateXElement()
		{
			string wait = (_sync == SynchronousExecution.WaitForCompletion).ToString();
			XElement command = new XElement("jobCommands",
				new XAttribute("version", "2"),
				new XAttribute("wait", wait),
				CreateElements()
			);
			return command;
		}

		/// <summary>
		/// Gets an enumerable collection of XElements that should be children of the jobCommands XElement.
		/// </summary>
		/// <returns>An enumerable collection of elements.</returns>
		protected virtual IEnumerable<XElement> CreateCommandElements()
		{
			yield return new XElement("command",
				new XAttribute("name", _jobName),
				_redirect.ToXElement(),
				new XElement("application", _applications.Select(application => application.ToXElement())),
				new XElement("arguments", _arguments.Select(argument => argument.ToXElement())));
		}

		private IEnumerable<XElement> CreateElements()
		{
			List<XElement> elements = new List<XElement>();
			elements.Add((String.IsNullOrEmpty(Cores)) ? null : new XElement("cores", _cores));
			elements.Add(new XElement("nodeExclusive", Exclusive));
			elements.Add(new XElement("memoryPerCore", (MemoryPerCore > 0) ? MemoryPerCore : 0));
			elements.Add(new XElement("distributed", Distributed));
			elements.Add(new XElement("localScratchWindowsEnabled", _allowLocalScratchOnWindows));
			if (this.EnvironmentVariables.Count > 0)
			{
				elements.Add(new XElement("environment",
									this.EnvironmentVariables.Select(delegate (EnvironmentVariable environment)
									{
										return environment.ToXElement();
									})
								));
			}

			elements.AddRange(CreateCommandElements());

			return elements;
		}
	}
}
