/*
 * An account name with its destinations. The constructor takes a snapshot of destinations with
 * ToList, so a null sequence throws ArgumentNullException.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Rsm.Web.Data.Results
{
    public class CachedAccount : AbstractSerializableData
    {
        public CachedAccount()
        {
        }

        public CachedAccount(string name, IEnumerable<string> destinations)
        {
            Name = name;
            Destinations = destinations.ToList();
        }

        public string Name { get; set; }

        public IEnumerable<string> Destinations { get; set; }
    }
}
