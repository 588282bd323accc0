/*
 * A result wrapping the cached accounts. The constructor copies them with ToList, so a null
 * sequence throws ArgumentNullException.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.Web.Data.Results
{
    public class GetCachedAccountsResult : AbstractSerializableData, IGetCachedAccountsResult
    {
        public GetCachedAccountsResult()
        {
        }

        public GetCachedAccountsResult(IEnumerable<CachedAccount> accounts)
        {
            Accounts = accounts.ToList();
        }

        public IEnumerable<CachedAccount> Accounts { get; set; }
    }
}
