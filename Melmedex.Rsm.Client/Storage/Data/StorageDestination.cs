using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.Storage.Data
{
    public class StorageDestination
    {
        public StorageDestination(string configuredQueue)
        {
            // Empty names are rejected too, so Queue is never null or empty.
            if (string.IsNullOrEmpty(configuredQueue)) { throw new ArgumentNullException("configuredQueue"); }
            Queue = configuredQueue;
        }

        /// <summary>
        /// The name of the queue where jobs belonging to this storage will be submitted
        /// </summary>
        public string Queue { get; private set; }
    }
}
