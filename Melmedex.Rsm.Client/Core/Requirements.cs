namespace Melmedex.Rsm.Client.Core
{
  using System;

  using Melmedex.Rsm.Client.Core.Advanced;
  using Melmedex.Rsm.Client.Core.Data.Runtime;
  using Melmedex.Rsm.Client.Portal.Data.Runtime;

  /// <summary>
  /// Entry point for all client interactions.
  /// </summary>
  public static class Requirements
  {
    /// <summary>
    /// Creates an instance of a client requirements object given the supplied persistable id.
    /// </summary>
    /// <param name="id">The persistable id that was returned after first submit.</param>
    /// <returns>The instance of client requirements that is compatible with the originating submit job.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the supplied arguments are invalid.</exception>
    /// <exception cref="ArgumentException">Thrown when the supplied arguments are invalid.</exception>
    /// <exception cref="InvalidOperationException">Thrown when anny undesired request is made.</exception>
    public static IClientRequirements CreateAuto(IPersistableId id)
    {
      // Null is rejected first so that the cast below never has to tell a null from a wrong
      // implementation.
      if (id == null)
      {
        throw new ArgumentNullException("id");
      }

      var internalRepresentation = id as IPersistableIdInternal;
      // Only implementations of IPersistableIdInternal carry the Architecture value that the
      // switch needs.
      if (internalRepresentation == null)
      {
        throw new ArgumentException("id is not a valid persistableId implementation.  It must implement IPersistableIdInternal.");
      }

      switch (internalRepresentation.Architecture)
      {
        case ClientArchitecture.Native:
          return RequirementsAdvanced.CreateNative();
        case ClientArchitecture.Portal:
          {
            // This direct cast assumes every id reporting the Portal architecture is a
            // PortalJobId; any other type throws InvalidCastException.
            var portalJobId = (PortalJobId)id;
            // The portal path reopens the saved connection by name, so that connection must
            // already have been opened in this process.
            return CreatePortal(portalJobId.ConnectionName);
          }
        default:
          // Any architecture value added later without a case here ends up throwing at this point.
          throw new InvalidOperationException("Unknown arch : " + internalRepresentation.Architecture);
      }
    }

    /// <summary>
    /// Creates an instance of a client requirements object given the supplied persistable id.
    /// </summary>
    /// <param name="id">The persistable id that was returned after first submit.</param>
    /// <returns>The instance of client requirements that is compatible with the originating submit job.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the supplied arguments are invalid.</exception>
    /// <exception cref="ArgumentException">Thrown when the supplied arguments are invalid.</exception>
    public static IClientRequirements CreateAuto(string id)
    {
      // An empty string is reported as ArgumentNullException too, not as ArgumentException.
      if (string.IsNullOrEmpty(id))
      {
        throw new ArgumentNullException("id");
      }

      // The string is parsed by an auto interaction client and then routed through the typed
      // overload, which carries out the remaining checks.
      return CreateAuto(InteractionFactory.CreateAuto().ParseId(id));
    }

    /// <summary>
    /// Creates an instance of client requirements for interacting with a local RSM instance.
    /// </summary>
    /// <returns>
    /// An instance of client requirements.
    /// </returns>
    public static IClientRequirements CreateRsm()
    {
      return RequirementsAdvanced.CreateRsm();
    }

    /// <summary>
    /// Creates an instance of client requirements for interacting with an RSM Portal using an already opened
    /// connection.  If no connection has ever be opened with the supplied name, this will fail.  If a connection
    /// has been previously opened with the supplied name but the credentials have been since changed, this will
    /// use the updated credentials.
    /// </summary>
    /// <param name="existingConnectionName">The existing portal connection name.</param>
    /// <returns>
    /// An instance of client requirements.
    /// </returns>
    public static IClientRequirements CreatePortal(string existingConnectionName)
    {
      return RequirementsAdvanced.CreatePortal(existingConnectionName);
    }

    /// <summary>
    /// Creates an instance of client requirements for interacting with an RSM Portal using the supplied credentials.
    /// </summary>
    /// <param name="url">The portal url.</param>
    /// <param name="userName">The portal user name to authenticate with.</param>
    /// <param name="password">The portal password to authenticate with.</param>
    /// <param name="workspace">The portal WorkSpace to use.</param>
    /// <param name="connectionName">A user friendly connection name.</param>
    /// <returns>
    /// An instance of client requirements.
    /// </returns>
    public static IClientRequirements CreatePortal(string url, string userName, string password, string workspace, string connectionName)
    {
      // new Uri throws for a null or malformed url before any portal requirements are created.
      return CreatePortal(new Uri(url), userName, password, workspace, connectionName);
    }

    /// <summary>
    /// Creates an instance of client requirements for interacting with an RSM Portal using the supplied uri and credentials.
    /// </summary>
    /// <param name="uri">The portal uri.</param>
    /// <param name="userName">The portal user name to authenticate with.</param>
    /// <param name="password">The portal password to authenticate with.</param>
    /// <param name="workspace">The portal WorkSpace to use.</param>
    /// <param name="connectionName">A user friendly connection name.</param>
    /// <returns>
    /// An instance of client requirements.
    /// </returns>
    public static IClientRequirements CreatePortal(Uri uri, string userName, string password, string workspace, string connectionName)
    {
      return RequirementsAdvanced.CreatePortal(uri, userName, password, workspace, connectionName);
    }

    /// <summary>
    /// Creates an instance of client requirements for interacting with a portal when only limited actions are required.
    /// This method will not attempt to connect to a specific portal.
    /// </summary>
    /// <returns>
    /// An instance of client requirements.
    /// </returns>
    public static IClientRequirements CreatePortalLimited()
    {
      return RequirementsAdvanced.CreatePortalLimited();
    }
  }
}
