/*
 * Immutable pair of a queue name and an enabled flag, set once by the internal constructor and
 * exposed through IQueueInformation.
 */
namespace Melmedex.Rsm.Client.Core.Data
{
    internal class QueueInformation : IQueueInformation
    {
        private readonly string _name;
        private readonly bool _enabled;

        /// <summary>
        /// Neither value is checked, so a null name is kept as given.
        /// </summary>
        internal QueueInformation(string name, bool enabled)
        {
            _name = name;
            _enabled = enabled;
        }

        public string Name
        {
            get { return _name; }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
        }
    }
}
