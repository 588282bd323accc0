using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// Credentials for performing operations related to a cluster
    /// </summary>
    public class Credentials
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Credentials()
        {
            // The current identity is captured when the object is made. The setter is internal, so
            // code outside this assembly cannot replace it.
            PrimaryAccount = IdentityHelper.CurrentIdentity;
        }

        /// <summary>
        /// Primary account
        /// </summary>
        public string PrimaryAccount
        {
            get;
            internal set;
        }

        /// <summary>
        /// Job account
        /// </summary>
        public string JobAccount { get; set; }

        /// <summary>
        /// Password for the primary account
        /// </summary>
        public SecureStringWrapper SecurePassword { get; set; }
    }
}
