namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    public enum StatisticRequestType
    {
        /// <summary>
        /// Количество концов, групировка по максимальному значению первого параметра
        /// </summary>
        CountEndIdsGroupedByMaxValueA,
        /// <summary>
        /// Members are numbered by position, so inserting one shifts the values of the ones after
        /// it.
        /// </summary>
        CountEndIdsDistinctByStartIdGroupedByMaxValueA,

        /// <summary>
        /// Количество концов
        /// </summary>
        CountEndIdsDistinctByStartId,
        /// <summary>
        /// Default request type for GetStatisticByFilterLite.
        /// </summary>
        CountEndIds,

        CountEndIdsSeparatedByValueA,
        SumValueA,

        /// <summary>
        /// Members are numbered by position, so reordering changes their values.
        /// </summary>
        CountByDoctor,
        CountPatientsByDoctor,
        CountStartIdsByDoctor
    }
}
