/*
 * One search-and-replace rule for WrapExternalCommandTransformation.Remap: Value becomes NewValue,
 * IsPath enables backslash-to-slash fixing for Linux targets, and Scope picks which command parts
 * it touches; the shorter constructors default to not-a-path and EntirePostTransformedArguments.
 */
namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// A simple structure to hold a remapping description.
	/// </summary>
	internal struct RemapValue
	{
		public readonly string Value;
		public readonly string NewValue;
		public readonly bool IsPath;
		public readonly RemapScope Scope;

		public RemapValue(string value, string newValue, bool isPath, RemapScope scope)
		{
			this.Value = value;
			this.NewValue = newValue;
			this.IsPath = isPath;
			this.Scope = scope;
		}

		public RemapValue(string value, string newValue, bool isPath)
			: this(value, newValue, isPath, RemapScope.EntirePostTransformedArguments)
		{
		}

		public RemapValue(string value, string newValue)
			: this(value, newValue, false, RemapScope.EntirePostTransformedArguments)
		{
		}
	}
}
