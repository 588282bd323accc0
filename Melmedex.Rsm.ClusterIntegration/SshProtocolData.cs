using System;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    /// Holds data/info for SSH protocol
    /// </summary>
    public struct SshProtocolData
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public SshProtocolData(string userName, string machineName, string keyPath)
            : this()
        {
            // All three fields may be null; equality and hashing allow for that.
            KeyPath = keyPath;
            UserName = userName;
            MachineName = machineName;
        }

        /// <summary>
        /// Path to SSH key
        /// </summary>
        public string KeyPath { get; private set; }

        /// <summary>
        /// User name
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// Machine name
        /// </summary>
        public string MachineName { get; private set; }

        /// <summary>
        /// Overloaded == operator
        /// </summary>
        public static bool operator ==(SshProtocolData leftData, SshProtocolData rightData)
        {
            return leftData.Equals(rightData);
        }

        /// <summary>
        /// Overloaded != operator
        /// </summary>
        public static bool operator !=(SshProtocolData leftData, SshProtocolData rightData)
        {
            return !leftData.Equals(rightData);
        }

        /// <summary>
        /// Overriden Equals
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            return obj is SshProtocolData && Equals((SshProtocolData)obj);
        }

        /// <summary>
        /// Overriden Equals
        /// </summary>
        public bool Equals(SshProtocolData other)
        {
            // KeyPath is compared even though it becomes a variable only when the local platform
            // is Windows.
            return string.Equals(KeyPath, other.KeyPath) && string.Equals(UserName, other.UserName) && string.Equals(MachineName, other.MachineName);
        }

        /// <summary>
        /// Overriden GetHashCode
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // The same 397 multiply and xor scheme as the other structs, with 0 for nulls.
                int hashCode = KeyPath != null ? KeyPath.GetHashCode() : 0;
                hashCode = (hashCode*397) ^ (UserName != null ? UserName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (MachineName != null ? MachineName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
