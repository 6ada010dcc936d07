using System.Collections.Generic;

namespace RENRILIO.CoreLib.Data.Extensions
{
    internal static class ListRENRILIORecordsExtensions
    {
        /// <summary>
        /// Removes every record whose Type code is 30 or above.
        /// </summary>
        public static void RemoveAssistantRecords(this List<RENRILIORecord> records)
            => records.RemoveAll(r => ((long)r.Type) >= 30);
    }
}
