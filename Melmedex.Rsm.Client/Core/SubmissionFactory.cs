namespace Melmedex.Rsm.Client.Core
{
  using System;

  using Melmedex.Rsm.Client.Common;
  using Melmedex.Rsm.Client.Core.Advanced;

  /// <summary>
  /// Core submission methods for sending job.
  /// </summary>
  public static class SubmissionFactory
  {
    /// <summary>
    /// One picker is built at type initialization and shared by every call. A failure in
    /// CreateDefaultPicker would surface as a TypeInitializationException.
    /// </summary>
    private static ModePicker<ISubmissionFactory> _picker = CreateDefaultPicker();

    /// <summary>
    /// Auto determines the type of submission factory required from the supplied requirements, and then creates
    /// an instance of it.
    /// </summary>
    /// <param name="requirements">The requirements.</param>
    /// <returns>An instance of submission factory.</returns>
    /// <exception cref="ArgumentNullException">Thrown when supplied arguments are null.</exception>
    public static ISubmissionFactory CreateAuto(IClientRequirements requirements)
    {
      // The picker chooses the factory kind from the requirements; the argument checks documented
      // above are left to it.
      return _picker.CreateAuto(requirements);
    }

    /// <summary>
    /// Creates an instance of a submission factory for submitting to an RSM Portal using an already defined connection name.  If no
    /// connection has ever be opened with the supplied name, this will fail.
    /// </summary>
    /// <param name="existingPortalConnectionName">The existing portal connection name.</param>
    /// <returns>An instance of submission factory.</returns>
    /// <exception cref="ArgumentNullException">Thrown when supplied arguments are null.</exception>
    public static ISubmissionFactory CreatePortal(string existingPortalConnectionName)
    {
      // This reuses a connection already opened by name and fails if no connection by that name
      // was ever opened.
      return _picker.CreatePortal(existingPortalConnectionName);
    }

    /// <summary>
    /// Creates an instance of a submission factory for submitting to an RSM Portal using the supplied credentials.
    /// </summary>
    /// <param name="url">The portal url.</param>
    /// <param name="userName">The portal user name to authenticate with.</param>
    /// <param name="password">The portal password to authenticate with.</param>
    /// <param name="workspace">The portal WorkSpace to use.</param>
    /// <param name="connectionName">A user friendly connection name.</param>
    /// <returns>An instance of submission factory.</returns>
    /// <exception cref="ArgumentNullException">Thrown when supplied arguments are null.</exception>
    public static ISubmissionFactory CreatePortal(string url, string userName, string password, string workspace, string connectionName)
    {
      // The string url is turned into a Uri before delegating, so an invalid url throws
      // UriFormatException here.
      return CreatePortal(new Uri(url), userName, password, workspace, connectionName);
    }

    /// <summary>
    /// Creates an instance of a submission factory for submitting to an RSM Portal using the supplied credentials.
    /// </summary>
    /// <param name="uri">The portal uri.</param>
    /// <param name="userName">The portal user name to authenticate with.</param>
    /// <param name="password">The portal password to authenticate with.</param>
    /// <param name="workspace">The portal WorkSpace to use.</param>
    /// <param name="connectionName">A user friendly connection name.</param>
    /// <returns>An instance of submission factory.</returns>
    /// <exception cref="ArgumentNullException">Thrown when supplied arguments are null.</exception>
    public static ISubmissionFactory CreatePortal(Uri uri, string userName, string password, string workspace, string connectionName)
    {
      return _picker.CreatePortal(uri, userName, password, workspace, connectionName);
    }

    /// <summary>
    /// Creates an instance of a factory for submission of jobs into an RSM instance.
    /// </summary>
    /// <returns>An instance of submission factory.</returns>
    public static ISubmissionFactory CreateRsm()
    {
      // The RSM factory comes from the same shared picker as the portal factories.
      return _picker.CreateRsm();
    }

    #region private methods

    /// <summary>
    /// Creates the mode picker that will be used to create instances of SubmissionClients.
    /// </summary>
    /// <returns>The mode picker instance to create submission clients.</returns>
    private static ModePicker<ISubmissionFactory> CreateDefaultPicker()
    {
      // The picker's behaviour depends on the order of these three creators, so keep them in this
      // sequence.
      return new ModePicker<ISubmissionFactory>(
          SubmissionFactoryAdvanced.CreateNative,
          SubmissionFactoryAdvanced.CreateEkm,
          SubmissionFactoryAdvanced.CreateXmlRpc);
    }
    #endregion
  }
}
