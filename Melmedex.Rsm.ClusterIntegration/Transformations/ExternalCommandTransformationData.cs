/*
 * Holds the settings for wrapping an external command: the wrapper's application and argument
 * templates, remap rules, target platform, whether it applies to operations that must remain
 * local, and the output variables it adds. TransformationDataFactory builds it, and
 * WrapExternalCommandTransformation reads it to build the wrapped command.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Melmedex.Rsm.ClusterIntegration.ExternalOperations;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// A class to hold all of the data for external command transformations.
	/// </summary>
	internal class ExternalCommandTransformationData : IExternalCommandTransformationData
	{
		private readonly string _name;
		private readonly string _application;
		private readonly string _arguments;
		private readonly ReadOnlyCollection<RemapValue> _remapInformation;
		private readonly Platform _targetPlatform;
		private readonly bool _remainsLocal;
		private readonly ReadOnlyCollection<string> _expectedOutputVariables;

		#region Constructor

		internal ExternalCommandTransformationData(string name, string application, string arguments, IEnumerable<string> expectedOutputVariables,
			ReadOnlyCollection<RemapValue> remapInformation, Platform targetPlatform, bool remainsLocal)
		{
			// An empty name or application also raises ArgumentNullException; arguments and
			// remapInformation are stored as given, even when null.
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}

			if (string.IsNullOrEmpty(application))
			{
				throw new ArgumentNullException("application");
			}

			if (expectedOutputVariables == null)
			{
				throw new ArgumentNullException("expectedOutputVariables");
			}

			_name = name;
			_application = application;
			_arguments = arguments;
			_remapInformation = remapInformation;
			_targetPlatform = targetPlatform;
			_remainsLocal = remainsLocal;
			// The output variable names are copied into a new list, so the caller's sequence is
			// read once here and later changes to it do not show.
			_expectedOutputVariables = expectedOutputVariables.ToList().AsReadOnly();
		}

		#endregion

		#region Properties

		public string Name
		{
			get { return _name; }
		}

		public string Application
		{
			get { return _application; }
		}

		public string Arguments
		{
			get { return _arguments; }
		}

		public ReadOnlyCollection<RemapValue> RemapInformation
		{
			get { return _remapInformation; }
		}

		public Platform TargetPlatform
		{
			get { return _targetPlatform; }
		}

		public bool RemainsLocal
		{
			get { return _remainsLocal; }
		}

		public ReadOnlyCollection<string> ExpectedOutputVariables
		{
			get { return _expectedOutputVariables; }
		}

		#endregion
	}
}
