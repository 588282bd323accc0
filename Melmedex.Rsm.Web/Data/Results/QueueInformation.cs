using System;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// This is an immutable result data class
    /// </summary>
    [Serializable]
    public class QueueInformation : AbstractSerializableData, IQueueInformation
    {
        /// <summary>
        /// The name and enabled flag are stored as given, with no validation.
        /// </summary>
        public QueueInformation(string name, bool enabled)
        {
            Name = name;
            Enabled = enabled;
        }

        /// <summary>
        /// This parameter-less constructor is needed for serialization
        /// </summary>
#pragma warning disable 0628
        public QueueInformation()
        {
        }

        public string Name { get; set; }
        public bool Enabled { get; set; }
    }
}
