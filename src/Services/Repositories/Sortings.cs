using RENRILIO.CoreLib.Data;
using MongoDB.Driver;

namespace RENRILIO.CoreLib.Services.Repositories
{
    /// <summary>
    /// Статический класс с сортировками RENRILIORecord.
    /// </summary>
    internal static class Sortings
    {
        /// <summary>
        /// Descending order.
        /// </summary>
        public static readonly SortDefinition<RENRILIORecord> RENRILIORecordDesc = 
            Builders<RENRILIORecord>.Sort.Descending(r => r.CreationTime);

        /// <summary>
        /// Ascensing order.
        /// </summary>
        public static readonly SortDefinition<RENRILIORecord> RENRILIORecordAsc =
            Builders<RENRILIORecord>.Sort.Ascending(r => r.CreationTime);

        /// <summary>
        /// Сортировка <see cref="RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection"/> по убыванию.
        /// </summary>
        public static readonly SortDefinition<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>
            RENRILIORecordLookupByRootIdUnwindProjectionDesc =
            Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Sort.Descending(r => r.Records.CreationTime);

        /// <summary>
        /// Сортировка <see cref="RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection"/> по возрастанию.
        /// </summary>
        public static readonly SortDefinition<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>
            RENRILIORecordLookupByRootIdUnwindProjectionAsc =
            Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Sort.Ascending(r => r.Records.CreationTime);

        /// <summary>
        /// Сортировка <see cref="RENRILIORecord.RENRILIORecordLiteGroupingUnwinded"/> по убыванию.
        /// </summary>
        public static readonly SortDefinition<RENRILIORecord.RENRILIORecordLiteGroupingUnwinded>
            RENRILIORecordRootGroupingUnwindedSortingDesc =
                Builders<RENRILIORecord.RENRILIORecordLiteGroupingUnwinded>.Sort.Descending(r => r.Records.CreationTime);

        /// <summary>
        /// Сортировка <see cref="RENRILIORecord.RENRILIORecordLiteGroupingUnwinded"/> по возрастанию.
        /// </summary>
        public static readonly SortDefinition<RENRILIORecord.RENRILIORecordLiteGroupingUnwinded>
            RENRILIORecordRootGroupingUnwindedSortingAsc =
                Builders<RENRILIORecord.RENRILIORecordLiteGroupingUnwinded>.Sort.Ascending(r => r.Records.CreationTime);
    }
}
