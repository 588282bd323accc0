/*
 * Pairs one batch of advanced log messages with the read state that came back with it; both are
 * fixed at construction and exposed read-only.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using System.Linq;

namespace Melmedex.Rsm.Client.Core.Data.Runtime.Advanced
{
    internal class GetLogResult : IGetLogResult
    {
        private readonly ReadOnlyCollection<ILogMessageAdvanced> _messages;
        private readonly GetLogResultState _state;

        internal GetLogResult(IEnumerable<ILogMessageAdvanced> messages, GetLogResultState state)
        {
            // The sequence is copied into a new list, so later changes to the source do not show
            // through; a null sequence throws ArgumentNullException.
            _messages = messages.ToList().AsReadOnly();
            _state = state;
        }

        public ReadOnlyCollection<ILogMessageAdvanced> Messages { get {return _messages; } }

        /// <summary>
        /// <see cref="GetLogResultState"/>
        /// </summary>
        public GetLogResultState State{ get { return _state; } }
    }
}
