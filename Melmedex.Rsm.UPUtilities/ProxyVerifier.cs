/*
 * Lets a caller confirm it reached this very process. A GUID made once per process as 32 hex
 * digits is exposed, and Verify compares a given string to it exactly. Null or empty input throws
 * rather than returning false.
 */
using System;
using Melmedex.Rsm.Utilities.Remoting;

namespace Melmedex.Rsm.UPUtilities
{
    public class ProxyVerifier : AbstractOptimizedRemotingObject, IProxyVerifier
    {
        private static readonly string _identifier = System.Guid.NewGuid().ToString("N");

        public static string Identifier
        {
            get { return _identifier; }
        }

        public bool Verify(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentNullException("identifier");
            }

            return identifier == _identifier;
        }
    }
}
