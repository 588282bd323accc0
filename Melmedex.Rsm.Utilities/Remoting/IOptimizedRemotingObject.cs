namespace Melmedex.Rsm.Utilities.Remoting
{
    /// <summary>
    /// A remote object that the remoting optimizer can activate and validate by number.
    /// </summary>
    public interface IOptimizedRemotingObject : IValidatableObject
    {
    }
}
