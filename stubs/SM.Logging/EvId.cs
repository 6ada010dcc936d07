// Stand-in for the maker's SM.Logging package (not served by any registry): only the members
// RENRILIO.CoreLib calls.
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace SM.Logging
{
    public static class EvId
    {
        /// <summary>
        /// The event id that log entries of one operation share, named after the operation (the
        /// calling member when no name is given).
        /// </summary>
        public static EventId Get([CallerMemberName] string m_Event = "")
        {
            // A stable number per name, so the same operation logs under the same id in every run.
            var hash = 17;
            foreach (var c in m_Event)
                hash = unchecked(hash * 31 + c);
            return new EventId(hash & int.MaxValue, m_Event);
        }
    }
}
