/*
 * Creates the submission clients. Each kind of client can be made with no job events, with an
 * IClientJobEventsListener, or with a ClientJobEvents object. The advanced kind also needs
 * explicit JobSettings. The factory also makes the testing client.
 */
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Utilities.InjectableSettings;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// Creates the clients that submit jobs.
    /// </summary>
    public interface ISubmissionFactory
    {
        ISubmissionClient CreateSubmissionClient();
        ISubmissionClient CreateSubmissionClient(IClientJobEventsListener jobCallbacks);
        ISubmissionClient CreateSubmissionClient(ClientJobEvents jobEvents);
        /// <summary>
        /// The only creators that take JobSettings, and the only ones that return
        /// ISubmissionClientAdvanced.
        /// </summary>
        ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings);
        ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings, IClientJobEventsListener jobCallbacks);
        ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings, ClientJobEvents jobEvents);
        /// <summary>
        /// These three return only the commands-XML interface, which ISubmissionClient also
        /// extends.
        /// </summary>
        ICommandsXmlBasedSubmissionClient CreateCommandsXmlBasedSubmissionClient();
        ICommandsXmlBasedSubmissionClient CreateCommandsXmlBasedSubmissionClient(IClientJobEventsListener jobCallbacks);
        ICommandsXmlBasedSubmissionClient CreateCommandsXmlBasedSubmissionClient(ClientJobEvents jobEvents);
        ITestingClient CreateTestingClient();
    }
}
