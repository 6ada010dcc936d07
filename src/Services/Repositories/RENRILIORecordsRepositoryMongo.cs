/*
 * Stores and reads patient records in a MongoDB collection through the session-scoped
 * `_mongoClient` and `_mongoCollection` from the base class. Writes (insert, replace, status
 * change, cancel) each run inside one client-session transaction that is committed at the end or
 * aborted on any exception before error handling. Cancellation is a stamp, not a delete: it sets
 * `CancellationTime` to the current UTC time, and the mask and active-record reads keep only
 * records whose creation time is at or before, and whose cancellation time is at or after, the
 * query moment. Most reads and writes are timed by a histogram sensor that is null when no
 * measurer provider is given.
 */
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Exceptions;
using RENRILIO.CoreLib.Services.Repositories.Enums;
using MongoDB.Driver;
using SM.Measurer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace RENRILIO.CoreLib.Services.Repositories
{
    /// <summary>
    /// Mongo-backed records repository. Write methods run inside a client session transaction and
    /// report failures through MongoDBException.ProcessException. Reads build driver filters over
    /// RENRILIORecord fields.
    /// </summary>
    public class RENRILIORecordsRepositoryMongo : RENRILIORecordsRepository
    {
        /// <summary>
        /// Passes all dependencies to the base repository, which supplies the fields used below.
        /// </summary>
        internal RENRILIORecordsRepositoryMongo(IBoxFactory boxFactory, IMeasurerProvider measurerProvider, MongoClient mongoClient)
            : base(boxFactory, measurerProvider, mongoClient) { }

        /// <summary>
        /// Delegates to the full constructor with a new `BoxFactoryErsatz` as the box factory.
        /// </summary>
        internal RENRILIORecordsRepositoryMongo(IMeasurerProvider measurerProvider, MongoClient mongoClient)
            : this(new BoxFactoryErsatz(), measurerProvider, mongoClient) { }

        /// <summary>
        /// Inserts the whole batch in one transaction, so either every record is written or, after
        /// abort, none is.
        /// </summary>
        internal override async Task AddRecords(IEnumerable<RENRILIORecord> records)
        {
            // The sensor lives until the method returns, so it spans session start, insert and
            // commit; with a null provider it is null and `using` skips disposal.
            using var sensor = _measurerProvider?.GetHistogram($"renrilio_add_records_mongo");
            try
            {
                using var session = await _mongoClient.StartSessionAsync();
                try
                {
                    session.StartTransaction();
                    await _mongoCollection.InsertManyAsync(session, records);
                    await session.CommitTransactionAsync();
                }
                catch (Exception ex)
                {
                    // Abort runs before the exception leaves the session scope, so the server-side
                    // transaction is ended before the session is disposed.
                    await session.AbortTransactionAsync();
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // The outer catch does not rethrow, so whether the caller sees a failure depends
                // on what `ProcessException` does with `true`.
                MongoDBException.ProcessException(ex, true);
            }
        }

        /// <summary>
        /// Marks existing records as cancelled and inserts their replacements in a single
        /// transaction, so readers never see both the old and new versions committed apart. The
        /// `autor` argument is not read here.
        /// </summary>
        internal override async Task ReplaceRecords(IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIOId> ids, ulong autor, RENRILIODataStatus? status, bool byHeader = false)
        {
            using var sensor = _measurerProvider?.GetHistogram($"renrilio_replace_records_mongo");
            try
            {
                using var session = await _mongoClient.StartSessionAsync();
                try
                {
                    session.StartTransaction();
                    // One timestamp is taken for the whole batch, so every record cancelled by
                    // this call gets the same `CancellationTime`.
                    var cancellationTime = DateTime.UtcNow;
                    // With no ids the update is skipped entirely, making this a plain
                    // transactional insert.
                    if (ids.Any())
                    {
                        var update = Builders<RENRILIORecord>.Update.Set(r => r.CancellationTime, cancellationTime);
                        // A null status leaves each matched record's `Status` unchanged and only
                        // stamps the cancellation time.
                        if (status != null)
                        {
                            update = update.Set(r => r.Status, status.Value);
                        }

                        // `byHeader` decides whether ids match `HeaderId` (all records under those
                        // headers) or the record's own `Id`.
                        if (byHeader)
                        {
                            await _mongoCollection.UpdateManyAsync(session, Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids), update);
                        }
                        else
                        {
                            await _mongoCollection.UpdateManyAsync(session, Builders<RENRILIORecord>.Filter.In(r => r.Id, ids), update);
                        }
                    }
                    // Skips the insert when there is nothing to add, so a call with only ids
                    // becomes a pure cancellation.
                    if (records.Any())
                    {
                        await _mongoCollection.InsertManyAsync(session, records);
                    }

                    await session.CommitTransactionAsync();
                }
                catch (Exception ex)
                {
                    await session.AbortTransactionAsync();
                    // The exception goes through `ProcessException` with `false` here and again
                    // with `true` in the outer catch, so one failure is processed twice.
                    MongoDBException.ProcessException(ex, false);
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, true);
            }
        }

        /// <summary>
        /// Sets `Status` on every record matched by id or header id; `funcName` selects both the
        /// filter field and the sensor name, e.g.
        /// `renrilio_set_records_status_by_header_ids_mongo`. The `autor` argument is not read.
        /// </summary>
        internal override async Task SetStatus(IEnumerable<RENRILIOId> ids, ulong autor, RENRILIODataStatus status, SetStatusFuncNames funcName)
        {
            using var sensor = _measurerProvider?.GetHistogram($"renrilio_{funcName}_mongo");
            try
            {
                using var session = await _mongoClient.StartSessionAsync();
                try
                {
                    session.StartTransaction();
                    // Only the Cancelled status also stamps `CancellationTime` with now, which
                    // drops the records from any patient mask taken after that moment; other
                    // statuses leave the time window untouched.
                    if (status == RENRILIODataStatus.Cancelled)
                    {
                        // Only `set_records_status_by_header_ids` filters on `HeaderId`; every
                        // other function name filters on the record `Id`.
                        if (funcName == SetStatusFuncNames.set_records_status_by_header_ids)
                        {
                            await _mongoCollection.UpdateManyAsync(session,
                            Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids),
                            Builders<RENRILIORecord>.Update.Set(r => r.Status, status).Set(r => r.CancellationTime, DateTime.UtcNow));
                        }
                        else
                        {
                            await _mongoCollection.UpdateManyAsync(session,
                            Builders<RENRILIORecord>.Filter.In(r => r.Id, ids),
                            Builders<RENRILIORecord>.Update.Set(r => r.Status, status).Set(r => r.CancellationTime, DateTime.UtcNow));
                        }
                    }
                    else
                    {
                        if(funcName == SetStatusFuncNames.set_records_status_by_header_ids)
                        {
                            await _mongoCollection.UpdateManyAsync(session,
                            Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids),
                            Builders<RENRILIORecord>.Update.Set(r => r.Status, status));
                        }
                        else
                        {
                            await _mongoCollection.UpdateManyAsync(session,
                            Builders<RENRILIORecord>.Filter.In(r => r.Id, ids),
                            Builders<RENRILIORecord>.Update.Set(r => r.Status, status));
                        }
                    }

                    await session.CommitTransactionAsync();
                }
                catch (Exception ex)
                {
                    await session.AbortTransactionAsync();
                    MongoDBException.ProcessException(ex, false);
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, true);
            }
        }

        /// <summary>
        /// Cancels the given records by their own ids under `RENRILIOConstants.SystemDoctor`
        /// without changing status; all `Cancel` overloads funnel into the four-argument version
        /// below.
        /// </summary>
        internal override async Task Cancel(params RENRILIORecord[] records)
        {
            await Cancel(RENRILIOConstants.SystemDoctor, CancellationFuncName.cancell_records_by_ids, null, records.Select(r => r.Id).ToArray()); 
        }

        /// <summary>
        /// Maps the flag to the header-id or record-id cancellation mode and leaves status
        /// unchanged.
        /// </summary>
        internal override async Task Cancel(ulong canceller, bool byHeader, params RENRILIOId[] ids)
        {
            await Cancel(canceller, byHeader ? CancellationFuncName.cancell_records_by_header_ids : CancellationFuncName.cancell_records_by_ids, null, ids);
        }

        /// <summary>
        /// Same mapping as the overload above, but forwards an optional new status.
        /// </summary>
        internal override async Task Cancel(
            ulong canceller,
            bool byHeader,
            RENRILIODataStatus? newStatus,
            IEnumerable<RENRILIOId> ids)
        {
            await Cancel(
                canceller,
                byHeader ? CancellationFuncName.cancell_records_by_header_ids : CancellationFuncName.cancell_records_by_ids,
                newStatus,
                ids);
        }

        /// <summary>
        /// Stamps `CancellationTime` with the current UTC time on every matched record and
        /// optionally sets `Status`, all in one transaction. The `canceller` argument is not read
        /// here, and no sensor is taken.
        /// </summary>
        internal override async Task Cancel(
            ulong canceller,
            CancellationFuncName cancellationFuncs,
            RENRILIODataStatus? newStatus,
            IEnumerable<RENRILIOId> ids)
        {
            try
            {
                // This path opens its session synchronously, unlike the other write methods.
                using var session = _mongoClient.StartSession();
                try
                {
                    session.StartTransaction();
                    var cancellationTime = DateTime.UtcNow;
                    var update = Builders<RENRILIORecord>.Update.Set(r => r.CancellationTime, cancellationTime);
                    if (newStatus != null)
                    {
                        update = update.Set(r => r.Status, newStatus.Value);
                    }

                    // Any mode other than `cancell_records_by_ids` filters on `HeaderId`.
                    if(cancellationFuncs == CancellationFuncName.cancell_records_by_ids)
                    {
                        await _mongoCollection.UpdateManyAsync(session,
                        Builders<RENRILIORecord>.Filter.In(r => r.Id, ids), update);
                    }
                    else
                    {
                        await _mongoCollection.UpdateManyAsync(session,
                        Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids), update);
                    }

                    await session.CommitTransactionAsync();
                }
                catch (Exception ex)
                {
                    await session.AbortTransactionAsync();
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, true);
            }
        }

        /// <summary>
        /// Answers whether at least one record links the patient to the entity through `EndId`,
        /// optionally with a given status; the filter conditions are combined with AND.
        /// </summary>
        internal override async Task<bool> CheckPatientsEntity(ulong patientId, RENRILIOId entityId, RENRILIODataStatus? status = null, bool forceMongo = false)
        {
            try
            {
                using (var sensor = _measurerProvider?.GetHistogram("renrilio_check_patients_entity_mongo"))
                {
                    var filter = Builders<RENRILIORecord>.Filter.Eq(r => r.PatientId, patientId);
                    filter &= Builders<RENRILIORecord>.Filter.Eq(r => r.EndId, entityId);
                    if (status != null)
                    {
                        filter &= Builders<RENRILIORecord>.Filter.Eq(r => r.Status, status.Value);
                    }

                    // `AnyAsync` on the cursor only needs the first match to return true, so the
                    // full result set is not read.
                    return await (await _mongoCollection.FindAsync(filter)).AnyAsync();
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, false);
                throw ex;
            }
        }

        /// <summary>
        /// Returns one (id, exists) pair per requested entity, in input order, from a single query
        /// over all ids.
        /// </summary>
        internal override async Task<List<(RENRILIOId, bool)>> CheckPatientsEntities(ulong patientId, IEnumerable<RENRILIOId> entitiesIds, RENRILIODataStatus? status = null, bool forceMongo = false)
        {
            try
            {
                using (var sensor = _measurerProvider?.GetHistogram("renrilio_check_patients_entities_mongo"))
                {
                    var filter = Builders<RENRILIORecord>.Filter.Eq(r => r.PatientId, patientId);
                    filter &= Builders<RENRILIORecord>.Filter.In(r => r.EndId, entitiesIds);
                    if (status != null)
                    {
                        filter &= Builders<RENRILIORecord>.Filter.Eq(r => r.Status, status.Value);
                    }

                    // The projection reduces each matching record to its `EndId`, so the
                    // membership test below compares ids only.
                    var result = await _mongoCollection.Find(filter).Project(Projections.EndIdProjection).ToListAsync();
                    var checks = new List<(RENRILIOId entityId, bool exists)>();
                    // The result follows `entitiesIds`, not the query results: for input [A, B]
                    // with only A stored, it yields [(A, true), (B, false)]; a duplicated input id
                    // yields duplicated pairs.
                    foreach (var id in entitiesIds)
                    {
                        checks.Add((id, result.Contains(id)));
                    }

                    return checks;
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, false);
                throw ex;
            }
        }

        /// <summary>
        /// Runs an arbitrary filter with optional paging; a null `limit` or `skip` leaves that
        /// bound unset, and a null `sorting` leaves order to the server.
        /// </summary>
        internal override async Task<List<RENRILIORecord>> GetRecordsByFilter(
            FilterDefinition<RENRILIORecord> filter,
            int? limit,
            int? skip,
            SortDefinition<RENRILIORecord>? sorting = null)
        {
            if(sorting is null)
            {
                return await _mongoCollection.Find(filter).Limit(limit).Skip(skip).ToListAsync();
            }
            else
            {
                return await _mongoCollection.Find(filter).Sort(sorting).Limit(limit).Skip(skip).ToListAsync();
            }
        }

        /// <summary>
        /// Counts matching documents on the server without loading them.
        /// </summary>
        internal override async Task<long> CountRecordsByFilter(FilterDefinition<RENRILIORecord> filter)
        {
            return await _mongoCollection.Find(filter).CountDocumentsAsync();
        }

        /// <summary>
        /// Lets the caller append pipeline stages to an aggregation on the collection and
        /// materialises the final stage's output.
        /// </summary>
        internal override async Task<IEnumerable<TFinalProjection>> ExecuteAggregation<TFinalProjection>(Func<IAggregateFluent<RENRILIORecord>, IAggregateFluent<TFinalProjection>> func)
        {
            // `AllowDiskUse` lets memory-heavy stages such as large sorts or groups spill to disk
            // instead of failing on the server's memory limit.
            var aggregateFluent = func(_mongoCollection.Aggregate(new AggregateOptions { AllowDiskUse = true }));
            return await aggregateFluent.ToListAsync();
        }

        /// <summary>
        /// Looks up records either by header id, which can return all records under one header, or
        /// by record `Id`; any function name other than `get_records_by_header_id` takes the `Id`
        /// path.
        /// </summary>
        internal override async Task<IEnumerable<RENRILIORecord>> GetRecordsById(
            RENRILIOId id,
            GetRecordsByIdFuncNames funcName,
            bool fillData = false)
        {
            try
            {
                using var sensor = _measurerProvider?.GetHistogram($"renrilio_{funcName}_mongo");
                if (funcName == GetRecordsByIdFuncNames.get_records_by_header_id)
                {
                    return await (await _mongoCollection.FindAsync(Builders<RENRILIORecord>.Filter.Where(r => r.HeaderId == id))).ToListAsync();
                }
                else
                {
                    return await (await _mongoCollection.FindAsync(Builders<RENRILIORecord>.Filter.Where(r => r.Id == id))).ToListAsync();
                }
            }
            catch(Exception ex)
            {
                MongoDBException.ProcessException(ex, false); 
                throw ex;
            }
        }

        /// <summary>
        /// Takes the patient mask at the current UTC moment, which returns records created by now
        /// and not yet cancelled as of now.
        /// </summary>
        internal override async Task<IEnumerable<RENRILIORecord>> GetPatientsActiveRecords(ulong patientId, bool fillData = false, bool headerOnly = false)
        {
            if(headerOnly)
            {
                // The router function name returns every record, so header filtering happens here
                // in memory when `headerOnly` is set.
                return (await GetPatientMask(patientId, DateTime.UtcNow, GetPatientMaskFuncNames.get_pat_mask_router, fillData)).Where(r => r.IsHeader);
            }
            return await GetPatientMask(patientId, DateTime.UtcNow, GetPatientMaskFuncNames.get_pat_mask_router, fillData);
        }

        /// <summary>
        /// Finds a patient's records for one entity, with the status condition added only when a
        /// status is given.
        /// </summary>
        internal override async Task<IEnumerable<RENRILIORecord>> GetPatientsRecordsByStatusAndEntity(
            ulong patientId,
            RENRILIODataStatus? status,
            RENRILIOId entity,
            GetRecordsForPatientsFuncNames funcName,
            bool fillData = false)
        {
            using var sensor = _measurerProvider?.GetHistogram($"renrilio_{funcName}_mongo");
            try
            {
                if (status != null)
                {
                    return await _mongoCollection.Find(Builders<RENRILIORecord>.Filter.Where(
                       r => r.EndId == entity &&
                       r.Status == status.Value &&
                       r.PatientId == patientId)).ToListAsync();
                }
                else
                {
                    return await _mongoCollection.Find(Builders<RENRILIORecord>.Filter.Where(
                      r => r.EndId == entity &&
                      r.PatientId == patientId)).ToListAsync();
                }
            }
            catch (Exception ex)
            {
                // The exception passes through both the Tarantool and the MongoDB processing
                // before being rethrown.
                TarantoolException.ProcessException(ex, false);
                MongoDBException.ProcessException(ex, false);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the records that were live for the patient at `timestamp`. For a timestamp of
        /// 10:00, a record created at 09:00 with cancellation at 11:00 is included, while one
        /// cancelled at 09:30 or created at 10:30 is not.
        /// </summary>
        internal override async Task<IEnumerable<RENRILIORecord>> GetPatientMask(
            ulong patientId,
            DateTime timestamp,
            GetPatientMaskFuncNames funcName,
            bool fillData = false,
            bool forceMongo = false)
        {
            try
            {
                using (var sensor = _measurerProvider?.GetHistogram($"renrilio_{funcName}_mongo"))
                {
                    var filter = Builders<RENRILIORecord>.Filter.Eq(r => r.PatientId, patientId);
                    filter &= Builders<RENRILIORecord>.Filter.Lte(r => r.CreationTime, timestamp);
                    // Because cancellation writes the current time into `CancellationTime`, a
                    // record cancelled before `timestamp` fails this bound, so masks taken after a
                    // cancel exclude it.
                    filter &= Builders<RENRILIORecord>.Filter.Gte(r => r.CancellationTime, timestamp);

                    // The full unpaged set is loaded first; header filtering for the two header
                    // function names is then done in memory.
                    var result = await GetRecordsByFilter(filter, null, null);

                    if (funcName == GetPatientMaskFuncNames.get_pat_mask_router_headers || funcName == GetPatientMaskFuncNames.get_pat_mask_mongo_headers)
                    {
                        return result.Where(r => r.IsHeader);
                    }
                    else
                    {
                        return result;
                    }
                }
            }
            catch(Exception ex)
            {
                MongoDBException.ProcessException(ex, false);
                throw ex;
            }
        }

        /// <summary>
        /// Returns a patient's records whose creation time falls in the inclusive range [`minTime`,
        /// `maxTime`], with either bound left open when null.
        /// </summary>
        internal override async Task<IEnumerable<RENRILIORecord>> GetPatientRecordsForPeriod(
            ulong patientId,
            DateTime? minTime,
            DateTime? maxTime,
            int? limit = null,
            int? skip = null,
            bool feelProtos = false,
            bool headerOnly = false)
        {
            try
            {
                using (var sensor = _measurerProvider?.GetHistogram($"renrilio_{nameof(GetPatientRecordsForPeriod)}"))
                {
                    var filter = Builders<RENRILIORecord>.Filter.Eq(r => r.PatientId, patientId);
                    // With only `minTime` set, e.g. the 1st of a month, every record created on or
                    // after that moment matches.
                    if (minTime != null)
                    {
                        filter &= Builders<RENRILIORecord>.Filter.Gte(r => r.CreationTime, minTime.Value);
                    }

                    if (maxTime != null)
                    {
                        filter &= Builders<RENRILIORecord>.Filter.Lte(r => r.CreationTime, maxTime.Value);
                    }

                    // Paging is applied on the server before the header filter below, so a page of
                    // 10 records may return fewer than 10 headers.
                    var result = await _mongoCollection.Find(filter).Limit(limit).Skip(skip).ToListAsync();
                    if (!headerOnly)
                    {
                        return result;
                    }
                    else
                    {
                        // Header filtering is in memory and lazy, so it runs when the caller
                        // enumerates the result.
                        return result.Where(r => r.IsHeader);
                    }
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, false);
                throw ex;
            }
        }
    }
}
