namespace Melmedex.Rsm.Web.Data.Results.Generic
{
    /// <summary>
    /// Generic interface for IWebResult to access Data
    /// </summary>
    public interface IWebResult<T> : IWebResult
    {
        /// <summary>
        /// Payload of the call; meaningful only when the outcome is Success.
        /// </summary>
        T Data { get; }
    }
}
