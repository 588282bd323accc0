/*
 * Holds fixed client defaults and one JobSettings instance. That instance is built once with a
 * default RetrySettings and returned by every DefaultJobSettings read.
 */
using Melmedex.Rsm.Utilities.InjectableSettings;

namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal static class ConstantsAndDefaults
    {
        internal const string DefaultCommandsXmlFileName = "commands.xml";
        internal const string DefaultJobName = "RSM";
        internal const bool DefaultDistributedMode = false;

        internal static JobSettings DefaultJobSettings { get { return _defaultJobSettings; } }
        private static readonly JobSettings _defaultJobSettings = new JobSettings(new RetrySettings());
    }
}
