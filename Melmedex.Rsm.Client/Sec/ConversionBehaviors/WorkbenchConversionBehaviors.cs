/*
 * Workbench Sec conversion settings: arguments are written directly to the input file, and the
 * input writer command handles neither the application nor the arguments. SolverTag and
 * EnableRsmBootstrapping are set on the input builder, replacing any earlier values through the
 * indexer, and conversion is on by default only for the Portal architecture.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Sec.ConversionBehaviors
{
	internal class WorkbenchConversionBehaviors : ISecConversionBehaviors

	{
		public bool UseInputWriterCommandToHandleApplication
		{
			get
			{
				return false;
			}
		}
		public bool UseInputWriterCommandToHandleArguments
		{
			get
			{
				return false;
			}
		}
		public bool WriteArgumentsDirectlyToInputFile
		{
			get
			{
				return true;
			}
		}

		public void PopulateInputBuilder(SecInputBuilder inputBuilder)
		{
			inputBuilder.ModifierDictionary["SolverTag"] = "Workbench";
			inputBuilder.ModifierDictionary["EnableRsmBootstrapping"] = "True";
		}

		public bool ShouldConvertToSecByDefault(ClientArchitecture architecture)
		{
			return architecture == ClientArchitecture.Portal;
		}
	}
}
