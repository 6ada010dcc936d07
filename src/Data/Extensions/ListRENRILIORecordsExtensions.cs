using System.Collections.Generic;
using RENRILIO.CoreLib.Data.Enums;

namespace RENRILIO.CoreLib.Data.Extensions
{
    internal static class ListRENRILIORecordsExtensions
    {
        /// <summary>
        /// Removes every record whose Type is HeaderPointer or above.
        /// </summary>
        public static void RemoveAssistantRecords(this List<RENRILIORecord> records)
            => records.RemoveAll(r => r.Type >= RENRILIODataType.HeaderPointer);
    }
}
