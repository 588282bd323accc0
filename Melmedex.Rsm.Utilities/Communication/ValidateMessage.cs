/*
 * Decides whether a returned message is acceptable, given the original object and a communication
 * result string.
 */
namespace Melmedex.Rsm.Utilities.Communication
{
    public delegate bool ValidateMessage<in T, in TReturn>(T originalObject, TReturn messageReturned,
        string communicationResult) where T : ITransferrableData<T>
        where TReturn : ITransferrableData<TReturn>;
}
