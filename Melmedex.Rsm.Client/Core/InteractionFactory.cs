/*
 * Static helpers that build an AutoInteractionFactory, either with no requirements, with given
 * requirements, or with portal requirements made from connection details. The URL-string overload
 * parses the string to a Uri first.
 */
namespace Melmedex.Rsm.Client.Core
{
  using System;

  using Melmedex.Rsm.Client.Common;

  public static class InteractionFactory
  {
    public static IInteractionFactory CreateAuto()
    {
      // Passes null as the requirements, which AutoInteractionFactory receives unchanged.
      return CreateAuto(null);
    }

    public static IInteractionFactory CreateAuto(IClientRequirements requirements)
    {
      return new AutoInteractionFactory(requirements);
    }

    public static IInteractionFactory CreateAuto(string url, string userName, string password, string workspace,
      string connectionName)
    {
      return CreateAuto(new Uri(url), userName, password, workspace, connectionName);
    }

    /// <summary>
    /// The connection details are wrapped by Requirements.CreatePortal, and the result goes through
    /// the requirements overload.
    /// </summary>
    public static IInteractionFactory CreateAuto(Uri uri, string userName, string password, string workspace,
      string connectionName)
    {
      return CreateAuto(Requirements.CreatePortal(uri, userName, password, workspace, connectionName));
    }
  }
}
