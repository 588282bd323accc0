using System.Collections.Generic;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Interface to provide external access to a GetCachedAccounts result.
    /// </summary>
    public interface IGetCachedAccountsResult
    {
        /// <summary>
        /// Cached accounts; each one lists its associated queues.
        /// </summary>
        IEnumerable<CachedAccount> Accounts { get; }
    }
}
