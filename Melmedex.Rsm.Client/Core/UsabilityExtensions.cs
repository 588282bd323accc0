namespace Melmedex.Rsm.Client.Core
{
  using Melmedex.Rsm.Client.Core.Data.Runtime;

  /// <summary>
  /// Useful extensions to use the cross client library more easily.
  /// </summary>
  public static class UsabilityExtensions
  {
    /// <summary>
    /// A convenience method to create an auto client from the available arguments, and use it to resume an interaction state.
    /// </summary>
    /// <param name="persistableId">The persistable id to create an interaction with.</param>
    /// <returns>An instance of IInteractionClient.</returns>
    public static IInteractionClient ResumeInteraction(this IPersistableId persistableId)
    {
      // Each call builds a fresh auto interaction client; nothing is cached between calls.
      return InteractionFactory.CreateAuto().ResumeInteraction(persistableId);
    }

    /// <summary>
    /// A convenience method to create an auto client from the available arguments, and use it to resume an finalization interaction.
    /// </summary>
    /// <param name="persistableId">The persistable id to finalize.</param>
    /// <returns>An instance of IFinalizationClient.</returns>
    public static IFinalizationClient ResumeFinalize(this IPersistableId persistableId)
    {
      // This works the same way as ResumeInteraction, but resumes finalization through a new auto
      // client.
      return InteractionFactory.CreateAuto().ResumeFinalize(persistableId);
    }
  }
}
