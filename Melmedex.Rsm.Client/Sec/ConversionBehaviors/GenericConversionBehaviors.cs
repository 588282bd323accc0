/*
 * Generic Sec conversion settings: the input writer command handles both the application and the
 * arguments, and no arguments are written directly to the input file. Nothing is added to the
 * input builder, and conversion to Sec is off by default for every architecture.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Sec.ConversionBehaviors
{
	internal class GenericConversionBehaviors : ISecConversionBehaviors
	{
		public bool UseInputWriterCommandToHandleApplication
		{
			get
			{
				return true;
			}
		}
		public bool UseInputWriterCommandToHandleArguments
		{
			get
			{
				return true;
			}
		}
		public bool WriteArgumentsDirectlyToInputFile
		{
			get
			{
				return false;
			}
		}

		public void PopulateInputBuilder(SecInputBuilder inputBuilder)
		{
		}

		public bool ShouldConvertToSecByDefault(ClientArchitecture architecture)
		{
			return false;
		}
	}
}
