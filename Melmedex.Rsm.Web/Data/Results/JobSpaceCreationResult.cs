using Melmedex.Rsm.EkmPortal;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// This is the result of a CreateJobSpace and is intented to be used by the Web application when returning data to RSM
    /// This is an immutable result data class
    /// </summary>
    public class JobSpaceCreationResult : IJobSpaceCreationResult
    {
        #region properties

        /// <summary>
        /// All three fields are readonly and have getters only, so an instance cannot change after
        /// construction.
        /// </summary>
        private readonly string _jobSpaceId;
        private readonly bool _canSeeClientWorkingDirectory;
        private readonly string _portalOverriddenClientWorkingDirectory;

        /// <summary>
        /// Can the server see the ClientWorkingDirectory provided in the job creation context
        /// </summary>
        public bool CanSeeClientWorkingDirectory
        {
            // When this is true, the server reads the client working directory directly and
            // PortalOverriddenClientWorkingDirectory is not needed.
            get { return _canSeeClientWorkingDirectory; }
        }

        /// <summary>
        /// The job space ID 
        /// </summary>
        public string JobSpaceId
        {
            get { return _jobSpaceId; }
        }       
        
        /// <summary>
        /// The directory that references a net-share variant of the ClientWorkingDirectory that can be accessed by the server.
        /// </summary>
        /// <remarks>
        /// If <see cref="CanSeeClientWorkingDirectory"/> is <code>true</code>, this property will be <code>null</code>
        /// </remarks>
        public string PortalOverriddenClientWorkingDirectory
        {
            get { return _portalOverriddenClientWorkingDirectory; }
        }
        #endregion

        #region construction
        /// <summary>
        /// Initializes a new instance of the <see cref="JobSpaceCreationResult"/> class.
        /// </summary>
        /// <param name="jobSpaceId">The unique job space ID.</param>
        /// <param name="canSeeClientWorkingDirectory">Boolean value indicating whether or not the service can see the ClientWorkingDirectory.</param>
        /// <param name="portalOverriddenClientWorkingDirectory">A user space that references a network share for where the client working directory is visible to the service.</param>
        public JobSpaceCreationResult(string jobSpaceId, bool canSeeClientWorkingDirectory, string portalOverriddenClientWorkingDirectory)
        {
            // The constructor does not check that the override directory is null when
            // canSeeClientWorkingDirectory is true; callers have to keep that pairing themselves.
            _jobSpaceId = jobSpaceId;
            _canSeeClientWorkingDirectory = canSeeClientWorkingDirectory;
            _portalOverriddenClientWorkingDirectory = portalOverriddenClientWorkingDirectory;
        } 
        #endregion
    }
}
