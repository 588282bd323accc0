using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ClusterIntegration.Readers;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using Melmedex.Rsm.ClusterIntegration.Variables;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// Creates generic transformation data appropriate for the target platform.
	/// </summary>
	internal static class TransformationDataFactory
	{
		/// <summary>
		/// Creates the transformation data for the given universal processing parameters.  The transformation data created is appropriate for the target platform
		/// given in the properties.
		/// </summary>
		/// <param name="name">Name of the command.</param>
		/// <param name="appInfo">App info.</param>
		/// <param name="arguments">Arguments for the command.</param>
		/// <param name="expectedOutputVariables">Expected output variables.</param>
		/// <param name="properties">Properties for the transformation.</param>
		/// <param name="remappingInfo">RemapInformation of the command.</param>
		/// <returns>Generic transformation data appropriate for the target platform.</returns>
		internal static IExternalOperationTransformationData CreateTransformationData(string name, Tuple<string, ExternalOperationType> appInfo, string arguments,
			IEnumerable<string> expectedOutputVariables, IDictionary<string, string> properties, ReadOnlyCollection<RemapValue> remappingInfo)
		{
			// The target platform is read first, so a missing TargetPlatform property throws even
			// for operation types that would go on to be rejected.
			Platform targetPlatform = GetTargetPlatform(properties);
			bool remainsLocal = GetRemainsLocal(properties);

			// Only Process gets transformation data; Python and other types throw
			// NotSupportedException here.
			switch (appInfo.Item2)
			{
				case ExternalOperationType.Process:
					return new ExternalCommandTransformationData(name, appInfo.Item1, arguments, expectedOutputVariables, remappingInfo, targetPlatform, remainsLocal);

				default:
					throw new NotSupportedException(appInfo.Item2.ToString());
			}
		}

		// Constants
		private const string TransformationPropertyNameRemainsLocal = "RemainsLocal";
		private const string TransformationPropertyNameTargetPlatform = "TargetPlatform";

		/// <summary>
		/// Determines whether the command should remain local.  Defaults to remaining local if it is not supplied.
		/// </summary>
		/// <param name="properties">Properties of the command.</param>
		/// <returns>True if it should remain local.</returns>
		private static bool GetRemainsLocal(IDictionary<string, string> properties)
		{
			// A missing key means stay local; a value that is present must parse as true or false
			// in any case, or bool.Parse throws FormatException.
			return !properties.ContainsKey(TransformationPropertyNameRemainsLocal) || bool.Parse(properties[TransformationPropertyNameRemainsLocal]);
		}

		/// <summary>
		/// Determines the target platform from the command properties.  Will throw if one was not specified as it is a required property.
		/// </summary>
		/// <param name="properties">Properties of the command.</param>
		/// <returns>The target platform.</returns>
		private static Platform GetTargetPlatform(IDictionary<string, string> properties)
		{
			string targetPlatformString;
			if (!properties.TryGetValue(TransformationPropertyNameTargetPlatform, out targetPlatformString))
			{
				throw new TransformationReader.InvalidTransformationFormatException(
					string.Format(CultureInfo.InvariantCulture, "The property, {0}, must be defined", TransformationPropertyNameTargetPlatform));
			}

			// "Current" in any letter case resolves to the platform of the machine running this
			// code: Unix maps to Linux, and every other platform maps to Windows.
			if (targetPlatformString.ToUpper(CultureInfo.InvariantCulture) == "CURRENT")
			{
				if (Environment.OSVersion.Platform == PlatformID.Unix)
				{
					return Platform.Linux;
				}
				else
				{
					return Platform.Windows;
				}
			}
			else
			{
				// The parse ignores case; a name that is not in Platform throws ArgumentException.
				return (Platform)Enum.Parse(typeof(Platform), targetPlatformString, true);
			}
		}
	}
}
