namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    /// <summary>
    /// Тип агрегации записи
    /// </summary>
    enum AggregationExitType
    {
        /// <summary>
        /// Members are numbered by position, so reordering changes their values.
        /// </summary>
        RENRILIORecord,
        RENRILIORecordLookupByRootIdUnwindProjection,
        Unspec
    }
}
