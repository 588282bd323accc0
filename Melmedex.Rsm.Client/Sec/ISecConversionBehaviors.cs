using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// How a job type is converted to a job run by the solver execution controller.
    /// </summary>
    internal interface ISecConversionBehaviors
    {
        bool UseInputWriterCommandToHandleApplication { get; }
        bool UseInputWriterCommandToHandleArguments { get; }
        bool WriteArgumentsDirectlyToInputFile { get; }
        void PopulateInputBuilder(SecInputBuilder inputBuilder);
        bool ShouldConvertToSecByDefault(ClientArchitecture architecture);
    }
}
