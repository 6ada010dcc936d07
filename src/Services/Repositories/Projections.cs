/*
 * Defines two reusable MongoDB projections over RENRILIORecord: one keeps only Id and BsonValue,
 * the other only EndId, so queries can return reduced results instead of whole records.
 */
using RENRILIO.CoreLib.Data;
using MongoDB.Driver;

namespace RENRILIO.CoreLib.Services.Repositories
{
    /// <summary>
    /// Статический класс с проекциями RENRILIORecord'ов.
    /// </summary>
    internal static class Projections
    {
        /// <summary>
        /// Built once as a static expression, so every query reuses it; the result type holds only
        /// these two fields.
        /// </summary>
        internal static readonly ProjectionDefinition<RENRILIORecord, RENRILIORecord.RENRILIORecordBsonProjection> BsonProjection =
            Builders<RENRILIORecord>.Projection.Expression(r => new RENRILIORecord.RENRILIORecordBsonProjection
            {
                Id = r.Id,
                BsonValue = r.BsonValue
            });

        /// <summary>
        /// Gives a bare RENRILIOId for each matched record rather than a wrapper object.
        /// </summary>
        internal static readonly ProjectionDefinition<RENRILIORecord, RENRILIOId> EndIdProjection =
            Builders<RENRILIORecord>.Projection.Expression(r => r.EndId);
    }
}
