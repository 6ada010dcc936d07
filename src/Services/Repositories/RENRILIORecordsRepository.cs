/*
 * Keeps patient records in two stores: a MongoDB collection holds every record, and Tarantool
 * stored procedures, reached through a box taken from the factory, hold the records used by the
 * fast reads. Each write method opens a Mongo session, starts a transaction, writes records and
 * status-change logs, calls the matching Tarantool function, and commits only after that call
 * returns; on error it aborts and passes the exception to the Tarantool and Mongo exception
 * processors. Reads either decode Tarantool result tuples into RENRILIORecord objects, optionally
 * adding BSON bodies from Mongo through FillData, or run Mongo filters. GetRecordsByFilter
 * overlays the newest status log onto each record it returns. Most operations are timed by
 * histograms from the optional measurer provider.
 */
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Enums.Promts;
using RENRILIO.CoreLib.Exceptions;
using DoctorChart = RENRILIO.CoreLib.Models.DoctorChart;
using TimeChartPoint = RENRILIO.CoreLib.Models.TimeChartPoint;
using RENRILIO.CoreLib.Services.Repositories.Enums;
using MongoDB.Bson;
using MongoDB.Driver;
using ProGaudi.Tarantool.Client.Model;
using SM.Measurer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static MongoDB.Driver.Builders<RENRILIO.CoreLib.Data.RENRILIORecord>;

namespace RENRILIO.CoreLib.Services.Repositories
{
    /// <summary>
    /// Instances hold only the fields set in the constructor; each operation opens its own session
    /// and takes a new box, so calls share no per-operation state. Members are internal virtual, so
    /// a subclass can override any of them.
    /// </summary>
    public class RENRILIORecordsRepository
    {
        #region fields
        /// <summary>
        /// Source of the Tarantool connection. GetBox is called once per operation, and a null
        /// result becomes a "Bad box!" exception inside that method's try block, so it goes through
        /// the same abort and processing path as any other failure.
        /// </summary>
        internal readonly IBoxFactory _boxFactory;
        /// <summary>
        /// Kept so the write methods can open client sessions, which the multi-document
        /// transactions need.
        /// </summary>
        internal readonly MongoClient _mongoClient;
        /// <summary>
        /// May be null; every use goes through ?. so metrics are then skipped and the operations
        /// still run.
        /// </summary>
        internal readonly IMeasurerProvider _measurerProvider;
        /// <summary>
        /// Main record collection, resolved once from the configured database and collection names
        /// and shared by all reads and writes.
        /// </summary>
        internal readonly IMongoCollection<RENRILIORecord> _mongoCollection;
        /// <summary>
        /// Status history: code here only inserts into it, one document per record id per status
        /// change, and GetRecordsByFilter reads it back to find each record's newest entry.
        /// </summary>
        internal readonly IMongoCollection<RENRILIORecordStatusChangeLog> _mongoLogsCollection;
        #endregion

        /// <summary>
        /// Resolves both collections and creates their indexes synchronously, so building the
        /// repository needs a reachable Mongo server. Identifier fields get hashed indexes, which
        /// serve the equality and $in filters used below. Time fields get ascending or descending
        /// indexes for the range filters. All indexes are sparse, so documents lacking a field are
        /// left out of that index.
        /// </summary>
        public RENRILIORecordsRepository(IBoxFactory boxFactory, IMeasurerProvider measurerProvider, MongoClient mongoClient)
        {
            _mongoClient = mongoClient;
            _boxFactory = boxFactory;
            _measurerProvider = measurerProvider;
            try
            {
                _mongoCollection = mongoClient.GetDatabase(SystemConstants.MongoDatabaseName).GetCollection<RENRILIORecord>(SystemConstants.MongoMainCollectionsName);
                _mongoLogsCollection = mongoClient.GetDatabase(SystemConstants.MongoDatabaseName).GetCollection<RENRILIORecordStatusChangeLog>(SystemConstants.MongoStatusLogsCollectionsName);
                var logsRecordIdIndex = new CreateIndexModel<RENRILIORecordStatusChangeLog>(Builders<RENRILIORecordStatusChangeLog>.IndexKeys.Hashed(r => r.RecordId), new CreateIndexOptions { Sparse = true, Name = "RecordId" });
                var logsTimestampIndex = new CreateIndexModel<RENRILIORecordStatusChangeLog>(Builders<RENRILIORecordStatusChangeLog>.IndexKeys.Ascending(r => r.Timestamp), new CreateIndexOptions { Sparse = true, Name = "Timestamp" });
                var recordsEndIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.EndId), new CreateIndexOptions { Sparse = true, Name = "EndId" });
                var recordsDoctorIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.DoctorId), new CreateIndexOptions { Sparse = true, Name = "DoctorId" });
                var recordsPatientIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.PatientId), new CreateIndexOptions { Sparse = true, Name = "PatientId" });
                var recordsClinicIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.ClinicId), new CreateIndexOptions { Sparse = true, Name = "ClinicId" });
                var recordsDepartmentIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.DepartmentId), new CreateIndexOptions { Sparse = true, Name = "DepartmentId" });
                var recordsCreationTimeIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Ascending(r => r.CreationTime), new CreateIndexOptions { Sparse = true, Name = "CreationTime" });
                var recordsCancellationTimeIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Descending(r => r.CancellationTime), new CreateIndexOptions { Sparse = true, Name = "CancellationTime" });
                var recordsHeaderIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.HeaderId), new CreateIndexOptions { Sparse = true, Name = "HeaderId" });
                var recordsIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.Id), new CreateIndexOptions { Sparse = true, Name = "Id" });
                var recordsRootIdIndex = new CreateIndexModel<RENRILIORecord>(Builders<RENRILIORecord>.IndexKeys.Hashed(r => r.RootId), new CreateIndexOptions { Sparse = true, Name = "RootId" });
                // All ten record indexes go in one createIndexes request; each carries an explicit
                // name equal to its field name.
                _mongoCollection.Indexes.CreateMany(new[] { recordsEndIdIndex, recordsDoctorIdIndex, recordsPatientIdIndex, recordsClinicIdIndex,
                recordsDepartmentIdIndex, recordsCreationTimeIndex, recordsCancellationTimeIndex, recordsHeaderIdIndex,
                recordsIdIndex, recordsRootIdIndex
                });

                _mongoLogsCollection.Indexes.CreateMany(new[] { logsRecordIdIndex, logsTimestampIndex });
            }
            catch (Exception ex)
            {
                // Errors from resolving collections or creating indexes are passed to
                // MongoDBException.ProcessException and then rethrown, so construction fails
                // rather than leaving an instance without indexes.
                MongoDBException.ProcessException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Inserts all records into Mongo, but sends to Tarantool only those that are not Phantom
        /// and whose Type is at most StartPointer. If no record is left for Tarantool, the box is not
        /// called and only the Mongo transaction is committed.
        /// </summary>
        internal virtual async Task AddRecords(IEnumerable<RENRILIORecord> records)
        {
            // Taken before the try so the finally block disposes it on every path; the histogram
            // therefore times failed calls as well as successful ones.
            var sensor = _measurerProvider?.GetHistogram("renrilio_add_records");
            try
            {
                // Deferred query: records is enumerated again by InsertManyAsync, by Any and by
                // the tuple build, so a lazy input sequence is evaluated several times.
                var recordsForTarantool = records.Where(r => r.Status != RENRILIODataStatus.Phantom);
                using (var session = await _mongoClient.StartSessionAsync().ConfigureAwait(false))
                {
                    Exception ex = null;

                    // The box is fetched before the transaction starts, so a null box fails before
                    // any Mongo write.
                    var box = _boxFactory.GetBox();
                    try
                    {
                        if (box == null) throw new Exception("Bad box!");

                        session.StartTransaction();
                        // Writing through the session ties the insert to the transaction, so the
                        // abort below undoes it if the Tarantool step fails.
                        await _mongoCollection.InsertManyAsync(session, records).ConfigureAwait(false);

                        if (recordsForTarantool.Any())
                        {
                            // This applies a second filter on top of the Phantom one. Records
                            // with Type above StartPointer stay in Mongo only. If the Phantom
                            // filter leaves some records but all of them have Type above
                            // StartPointer, an empty array is still sent.
                            var tuple = TarantoolTuple.Create(recordsForTarantool.Where(r => r.Type <= RENRILIODataType.StartPointer).Select(item => item.GetTarantoolTuple()).ToArray());
                            // The reply's first element is an array of one-string tuples. An empty
                            // array means every record was accepted; a non-empty one counts as a
                            // failure even though the call itself returned.
                            var errors = await box.Call<TarantoolTuple<TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>, TarantoolTuple<UInt64, UInt64?, UInt64?, UInt64?, Double, Double, Double>, TarantoolTuple<Int64, long>, TarantoolTuple<Int64, byte[], long>, TarantoolTuple<UInt64?, double?, double?, double?, double?, byte[]>>[]>, TarantoolTuple<string>[]>(AddDataFuncNames.add_records.ToString(), tuple).ConfigureAwait(false);
                            if (errors.Data[0].Length > 0)
                            {
                                var sb = new StringBuilder();
                                // Joins every reported message with a trailing separator; for the
                                // two messages a and b the exception text is "a; b; ".
                                foreach (var item in errors.Data[0]) sb.Append(item.Item1 + "; ");
                                throw new Exception(sb.ToString());
                            }
                        }

                        // Commit comes last, so Mongo keeps the records only when Tarantool
                        // accepted them or when nothing was sent.
                        await session.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Stored rather than handled here so the single abort-and-process block
                        // below runs for every failure.
                        ex = e;
                    }

                    // The abort happens outside the inner catch so that it runs once for any
                    // failure after the transaction started, including the error list from
                    // Tarantool; the "Bad box!" check fails before it starts.
                    if (ex != null)
                    {
                        if (session.IsInTransaction) await session.AbortTransactionAsync().ConfigureAwait(false);
                        TarantoolException.ProcessException(ex);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer handler also receives the rethrown exception from the block above and
                // calls ProcessException with its second argument set to true.
                MongoDBException.ProcessException(ex, true);
            }
            finally
            {
                // Ends the measurement started at the top of the method.
                sensor?.Dispose();
            }
        }
        /// <summary>
        /// Inserts replacement records and logs a status change for the ids they replace, all in
        /// one Mongo transaction followed by one Tarantool call. With byHeader, ids are header ids,
        /// and every record whose HeaderId is among them gets a log entry. Otherwise each id gets
        /// its own entry. A null status is logged as Cancelled but passed to Tarantool as null, so
        /// the Tarantool function gets the choice of status in that case.
        /// </summary>
        internal virtual async Task ReplaceRecords(IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIOId> ids, UInt64 autor, RENRILIODataStatus? status, bool byHeader = false)
        {
            var time = DateTime.UtcNow;

            var sensor = _measurerProvider?.GetHistogram("renrilio_replace_records");
            try
            {
                using (var session = await _mongoClient.StartSessionAsync().ConfigureAwait(false))
                {
                    var box = _boxFactory.GetBox();
                    try
                    {
                        session.StartTransaction();
                        var logs = new List<RENRILIORecordStatusChangeLog>();
                        // The same timestamp is used for every log entry and for both time
                        // arguments sent to Tarantool, so the two stores record the same moment.
                        time = DateTime.UtcNow;

                        // With no ids, nothing is logged and Tarantool receives an empty id array.
                        if (ids.Any())
                        {
                            if (byHeader)
                            {
                                // Resolves header ids to the ids of the records under them. If no
                                // record matches, the log list stays empty.
                                var headersIds = await _mongoCollection.Find(Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids)).Project(Builders<RENRILIORecord>.Projection.Expression(r => r.Id)).ToListAsync().ConfigureAwait(false);
                                logs.AddRange(headersIds.Select(i => new RENRILIORecordStatusChangeLog(time, i, autor, status.GetValueOrDefault(RENRILIODataStatus.Cancelled))));
                            }
                            else
                            {
                                // GetValueOrDefault turns a null status into Cancelled for the
                                // log; a given status is logged as is.
                                logs.AddRange(ids.Select(i => new RENRILIORecordStatusChangeLog(time, i, autor, status.GetValueOrDefault(RENRILIODataStatus.Cancelled))));
                            }
                        }
                        // Guarded like the log insert below, because InsertMany rejects an empty
                        // batch; an empty records list still reaches Tarantool.
                        if (records.Any()) await _mongoCollection.InsertManyAsync(session, records).ConfigureAwait(false);

                        if (logs.Any()) await _mongoLogsCollection.InsertManyAsync(session, logs).ConfigureAwait(false);

                        // Keeps null as null, unlike the logs; for example, a status of null gives
                        // log entries with Cancelled and a Tarantool argument of null.
                        var intStatus = status == null ? null : (Int64?)status;

                        // Checked only after the Mongo writes, so a null box aborts inserts that
                        // were already made in the session.
                        if (box == null) throw new Exception("Bad box!");
                        // The Tarantool function is chosen by byHeader to match how ids were
                        // interpreted for the logs. The time is sent both as raw ticks and in the
                        // RENRILIORecord.GetTime form, and only records with Type at most
                        // StartPointer are included.
                        await box.Call
                            <TarantoolTuple<TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>, TarantoolTuple<UInt64, UInt64?, UInt64?, UInt64?, Double, Double, Double>, TarantoolTuple<Int64, long>, TarantoolTuple<Int64, byte[], long>, TarantoolTuple<UInt64?, double?, double?, double?, double?, byte[]>>[], byte[][], Int64, UInt64, Double, Int64?>>(
                            (byHeader ? ReplaceRecordsFuncNames.replace_records_by_headers : ReplaceRecordsFuncNames.replace_records).ToString(), TarantoolTuple.Create(records.Where(r => r.Type <= RENRILIODataType.StartPointer).Select(item => item.GetTarantoolTuple()).ToArray(), ids.Select(id => id.ToByteArray()).ToArray(), time.Ticks, autor, RENRILIORecord.GetTime(time), intStatus)).ConfigureAwait(false);

                        // Commit follows the Tarantool call, so Mongo keeps the writes only when
                        // that call succeeded.
                        await session.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Abort is unconditional here because StartTransaction is the first
                        // statement of the try, so any later failure happens inside the
                        // transaction.
                        await session.AbortTransactionAsync().ConfigureAwait(false);
                        TarantoolException.ProcessException(e);
                        MongoDBException.ProcessException(e);
                        throw e;
                    }
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, true);
            }
            finally
            {
                sensor?.Dispose();
            }
        }
        /// <summary>
        /// Records a new status for a set of records: logs go to Mongo inside a transaction, then
        /// the Tarantool function named by funcName applies the change, and the commit follows that
        /// call. The enum value is used directly as the Tarantool function name and inside both
        /// metric names, so adding a value means adding a Tarantool function with the same name.
        /// </summary>
        internal virtual async Task SetStatus(IEnumerable<RENRILIOId> ids, UInt64 autor, RENRILIODataStatus status, SetStatusFuncNames funcName)
        {
            // An empty id set returns before any sensor, session or log is created.
            if (!ids.Any()) return;

            // Taken before the session starts; it is checked only just before the Tarantool call.
            var box = _boxFactory.GetBox();
            var sensor = _measurerProvider?.GetHistogram("renrilio_" + funcName.ToString());
            try
            {
                using (var session = await _mongoClient.StartSessionAsync().ConfigureAwait(false))
                {
                    try
                    {
                        var logs = new List<RENRILIORecordStatusChangeLog>();
                        var time = DateTime.UtcNow;
                        session.StartTransaction();
                        // Only this value makes ids mean header ids. Every other function name
                        // logs the given ids directly.
                        if (funcName == SetStatusFuncNames.set_records_status_by_header_ids)
                        {
                            var headersIds = await _mongoCollection.Find(Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids)).Project(Builders<RENRILIORecord>.Projection.Expression(r => r.Id)).ToListAsync().ConfigureAwait(false);
                            logs.AddRange(headersIds.Select(i => new RENRILIORecordStatusChangeLog(time, i, autor, status)));
                        }
                        else
                        {
                            logs.AddRange(ids.Select(i => new RENRILIORecordStatusChangeLog(time, i, autor, status)));
                        }
                        // In the by-header case, no matching records leaves the log list empty, and
                        // InsertMany rejects an empty batch.
                        if (logs.Any()) await _mongoLogsCollection.InsertManyAsync(session, logs).ConfigureAwait(false);

                        // Nested sensor that times the Tarantool call and the commit, apart from
                        // the outer timing of the whole method.
                        using (var tarantoolSensor = _measurerProvider?.GetHistogram("renrilio_" + funcName.ToString() + "_tarantool"))
                        {
                            if (box == null) throw new Exception("Bad box!");
                            // Tarantool receives the original ids (header ids in the by-header
                            // case), the status as Int64 and a fresh DateTime.UtcNow in ticks,
                            // taken later than the time used in the logs.
                            await box.Call<TarantoolTuple<byte[][], long, Int64, UInt64>,
                                TarantoolTuple<string>[]>(
                                    funcName.ToString(),
                                    TarantoolTuple.Create(
                                        ids.Select(id => id.ToByteArray()).ToArray(), (Int64)status, DateTime.UtcNow.Ticks, autor)).ConfigureAwait(false);

                            // Committed inside the nested sensor, so its timing includes the Mongo
                            // commit.
                            await session.CommitTransactionAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Aborts, passes the exception to both processors and rethrows it to the
                        // outer handler.
                        await session.AbortTransactionAsync().ConfigureAwait(false);
                        TarantoolException.ProcessException(ex);
                        MongoDBException.ProcessException(ex);
                        throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, true);
            }
            finally
            {
                sensor?.Dispose();
            }
        }

        /// <summary>
        /// Cancels the given records by their own ids, with the system doctor recorded as the
        /// canceller and the default Cancelled status.
        /// </summary>
        internal virtual async Task Cancel(params RENRILIORecord[] records) => await Cancel(RENRILIOConstants.SystemDoctor, CancellationFuncName.cancell_records_by_ids, null, ids: records.Select(r => r.Id).ToArray());
        /// <summary>
        /// Chooses the header-id or record-id Tarantool function from byHeader and uses the default
        /// Cancelled status.
        /// </summary>
        internal virtual async Task Cancel(UInt64 canceller, bool byHeader, params RENRILIOId[] ids) => await Cancel(canceller, byHeader ? CancellationFuncName.cancell_records_by_header_ids : CancellationFuncName.cancell_records_by_ids, null, ids);
        /// <summary>
        /// Same as above, but with an explicit status that replaces Cancelled when it is not null.
        /// </summary>
        internal virtual async Task Cancel(UInt64 canceller, bool byHeader, RENRILIODataStatus? newStatus, IEnumerable<RENRILIOId> ids) => await Cancel(canceller, byHeader ? CancellationFuncName.cancell_records_by_header_ids : CancellationFuncName.cancell_records_by_ids, newStatus, ids);

        /// <summary>
        /// Core cancellation: logs a status change for each affected record in a Mongo transaction,
        /// calls the chosen Tarantool cancellation function, and commits after that call. Unlike
        /// the other write methods it starts no histogram.
        /// </summary>
        internal virtual async Task Cancel(UInt64 canceller, CancellationFuncName cancellationFuncs, RENRILIODataStatus? newStatus, IEnumerable<RENRILIOId> ids)
        {
            var box = _boxFactory.GetBox();
            try
            {
                using (var session = await _mongoClient.StartSessionAsync().ConfigureAwait(false))
                {
                    try
                    {
                        session.StartTransaction();
                        var logs = new List<RENRILIORecordStatusChangeLog>();
                        var time = DateTime.UtcNow;

                        // Resolved once, so the logs and the Tarantool call get the same status;
                        // for example, null becomes Cancelled in both places.
                        RENRILIODataStatus status = newStatus ?? RENRILIODataStatus.Cancelled;

                        // Only the header-id function name makes ids mean header ids; their
                        // records' ids are then looked up for the logs.
                        if (cancellationFuncs == CancellationFuncName.cancell_records_by_header_ids)
                        {
                            var headersIds = await _mongoCollection.Find(Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, ids)).Project(Builders<RENRILIORecord>.Projection.Expression(r => r.Id)).ToListAsync().ConfigureAwait(false);
                            logs.AddRange(headersIds.Select(i => new RENRILIORecordStatusChangeLog(time, i, canceller, status)));
                        }
                        else
                        {
                            logs.AddRange(ids.Select(i => new RENRILIORecordStatusChangeLog(time, i, canceller, status)));
                        }

                        if (logs.Any())
                        {
                            await _mongoLogsCollection.InsertManyAsync(session, logs).ConfigureAwait(false);
                        }

                        // Never null at this point, because status was already resolved from
                        // newStatus.
                        var intStatus = (Int64?)status;

                        if (box == null) throw new Exception("Bad box!");
                        // Sends the original ids with the timestamp used in the logs, as raw ticks
                        // and in the RENRILIORecord.GetTime form, along with the canceller and the
                        // resolved status.
                        await box.Call<TarantoolTuple<byte[][], Int64, UInt64, Double, Int64?>,
                            TarantoolTuple<string>[]>(
                                cancellationFuncs.ToString(),
                                TarantoolTuple.Create(ids.Select(id => id.ToByteArray()).ToArray(), time.Ticks, canceller, RENRILIORecord.GetTime(time), intStatus)).ConfigureAwait(false);

                        await session.CommitTransactionAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Here only the Tarantool processor runs before the rethrow; the outer
                        // handler then passes the exception to MongoDBException.ProcessException
                        // with true.
                        await session.AbortTransactionAsync().ConfigureAwait(false);
                        TarantoolException.ProcessException(e);
                        throw e;
                    }
                }
            }
            catch (Exception ex)
            {
                MongoDBException.ProcessException(ex, true);
            }
        }
        /// <summary>
        /// Counts records per doctor per hour in the inclusive range from startTime to dateTime,
        /// optionally only for the given EndId values, and returns one chart per doctor with its
        /// points sorted by time. Null or empty doctorsIds gives an $in over an empty list, which
        /// matches nothing, so the result is empty.
        /// </summary>
        internal virtual async Task<IEnumerable<DoctorChart>> GetDoctorsStatistic(IEnumerable<UInt64> doctorsIds, IEnumerable<RENRILIOId> entitiesForCount, DateTime startTime, DateTime dateTime)
        {
            // DoctorId is matched as a string, so each numeric id is converted to text before
            // filtering.
            var doctors = doctorsIds?.Select(id => id.ToString())?.ToList() ?? new List<string>();
            // Matches on the DateTime sub-field of CreationTime; both bounds are inclusive.
            var filter = Filter.And(Filter.Gte("CreationTime.DateTime", startTime), Filter.Lte("CreationTime.DateTime", dateTime), Filter.In<string>("DoctorId", doctors));
            // A null or empty entity list adds no EndId condition, so all of the doctors' records
            // are counted.
            if (entitiesForCount?.Any() == true)
            {
                filter = filter & Filter.In(r => r.EndId, entitiesForCount);
            }
            // The group key truncates CreationTime to the hour; for example, records at 10:05 and
            // 10:40 for doctor 7 fall into one group with minutes and seconds zeroed and a Count
            // of 2.
            var projection = new BsonDocument()
            {
                { "_id", new BsonDocument{ { "Time", new BsonDocument("$dateToString", new BsonDocument { { "format", "%Y-%m-%d %H:00:00" }, { "date", "$CreationTime.DateTime" } }) }, { "DoctorId", "$DoctorId" } } },
                { "Count", new BsonDocument("$sum", 1) }
            };
            // AllowDiskUse lets the server spill large group stages to disk.
            var aggregationFluent = _mongoCollection.Aggregate(new AggregateOptions() { AllowDiskUse = true })
                .Match(filter)
                .Group(projection);
            var res = await aggregationFluent.ToListAsync().ConfigureAwait(false);
            var charts = new List<DoctorChart>();
            foreach (var item in res)
            {
                var id = item["_id"].AsBsonDocument;
                var count = item["Count"].AsInt32;
                var time = id["Time"].AsString;
                // A group is skipped when its DoctorId text does not parse as ulong or its time
                // text does not parse as a DateTime.
                if (ulong.TryParse(id["DoctorId"].AsString, out var doctorId) && DateTime.TryParse(time, out var t))
                {
                    // Linear search over the charts built so far, so each doctor gets exactly one
                    // chart however many hour groups it has.
                    var chart = charts.FirstOrDefault(c => c.DoctorId == doctorId);
                    if (chart == null)
                    {
                        chart = new DoctorChart { DoctorId = doctorId, Points = new List<TimeChartPoint>() };
                        charts.Add(chart);
                    }
                    chart.Points.Add(new TimeChartPoint { Time = t, Value = count });
                }
            }
            // The group stage returns groups in no set order, so each chart's points are sorted
            // afterwards.
            foreach (var chart in charts) chart.Points = chart.Points.OrderBy(p => p.Time).ToList();
            return charts;
        }
        /// <summary>
        /// Returns whether the patient has a record whose EndId is entityId, optionally limited to
        /// one status. By default the Tarantool function answers; forceMongo runs the same check as
        /// a Mongo query instead. The box is fetched on both paths but is checked only on the
        /// Tarantool path.
        /// </summary>
        internal virtual async Task<bool> CheckPatientsEntity(UInt64 patientId, RENRILIOId entityId, RENRILIODataStatus? status = null, bool forceMongo = false)
        {
            var box = _boxFactory.GetBox();
            try
            {
                if (!forceMongo)
                {
                    Int64? intStatus = null;
                    if (status != null) intStatus = (Int64)status;
                    var functionName = "check_patients_entity";
                    using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + functionName))
                    {
                        if (box == null) throw new Exception("Bad box!");
                        // The reply's first element is the boolean answer.
                        return (await box.Call<TarantoolTuple<UInt64, Int64?, byte[]>, bool>(functionName, TarantoolTuple.Create(patientId, intStatus, entityId.ToByteArray())).ConfigureAwait(false)).Data[0];
                    }
                }
                else
                {
                    FilterDefinition<RENRILIORecord> filter = Filter.Eq(r => r.PatientId, patientId);
                    filter &= Filter.Eq(r => r.EndId, entityId);
                    if (status != null) filter &= Filter.Eq(r => r.Status, status.Value);
                    var functionName = "check_patients_entity_mongo";
                    using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + functionName))
                    {
                        // AnyAsync reads the cursor just far enough to see whether one document
                        // matched.
                        return await (await _mongoCollection.FindAsync(filter).ConfigureAwait(false)).AnyAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                TarantoolException.ProcessException(ex);
                MongoDBException.ProcessException(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Checks several entity ids for one patient and returns one pair per entity with its
        /// presence flag. On the Tarantool path, the order and content of the pairs come from the
        /// Tarantool reply. On the Mongo path they follow the input order.
        /// </summary>
        internal virtual async Task<List<(RENRILIOId, bool)>> CheckPatientsEntities(UInt64 patientId, IEnumerable<RENRILIOId> entitiesIds, RENRILIODataStatus? status = null, bool forceMongo = false)
        {
            var box = _boxFactory.GetBox();
            try
            {
                if (!forceMongo)
                {
                    Int64? intStatus = null;
                    if (status != null) intStatus = (Int64)status;
                    var functionName = "check_patients_entities";
                    using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + functionName))
                    {
                        if (box == null) throw new Exception("Bad box!");
                        return (await box.Call<TarantoolTuple<UInt64, Int64?, byte[][]>, TarantoolTuple<byte[], bool>[]>(functionName, TarantoolTuple.Create(patientId, intStatus, entitiesIds.Select(e => e.ToByteArray()).ToArray())).ConfigureAwait(false))
                            .Data[0].Select(d => (new RENRILIOId(d.Item1), d.Item2)).ToList();
                    }
                }
                else
                {
                    FilterDefinition<RENRILIORecord> filter = Filter.Eq(r => r.PatientId, patientId);
                    filter &= Filter.In(r => r.EndId, entitiesIds);
                    if (status != null) filter &= Filter.Eq(r => r.Status, status.Value);
                    var functionName = "check_patients_entities_mongo";
                    using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + functionName))
                    {
                        // Projects matching records to their EndId, so only ids come back from
                        // Mongo.
                        var ids = await _mongoCollection.Find(filter).Project(Projections.EndIdProjection).ToListAsync().ConfigureAwait(false);

                        var result = new List<(RENRILIOId, bool)>();
                        foreach (var entityId in entitiesIds)
                        {
                            // The list has one pair per input entry, duplicates included; for
                            // example, input A and B with only A stored gives A true and B false.
                            // Contains is a linear scan, so the cost grows with both list sizes.
                            result.Add((entityId, ids.Contains(entityId)));
                        }
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                TarantoolException.ProcessException(ex);
                MongoDBException.ProcessException(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Runs the filter with optional sort, limit and skip, then replaces each record's Status
        /// and CancellationTime with those of its newest status log. A null limit or skip applies
        /// no limit or skip. MongoDB applies skip before limit whichever order they are chained in.
        /// </summary>
        internal virtual async Task<List<RENRILIORecord>> GetRecordsByFilter(FilterDefinition<RENRILIORecord> filter, int? limit, int? skip, SortDefinition<RENRILIORecord> sorting = null)
        {
            var result = sorting is null ? await _mongoCollection.Find(filter).Limit(limit).Skip(skip).ToListAsync().ConfigureAwait(false) : await _mongoCollection.Find(filter).Sort(sorting).Limit(limit).Skip(skip).ToListAsync().ConfigureAwait(false);

            if (result.Count > 0)
            {
                // One query loads the logs for every returned record, and they are matched in
                // memory afterwards.
                var logs = await _mongoLogsCollection.Find(Builders<RENRILIORecordStatusChangeLog>.Filter.In(l => l.RecordId, result.Select(r => r.Id))).ToListAsync().ConfigureAwait(false);
                foreach (var res in result)
                {
                    // Only the entry with the latest Timestamp counts; for example, entries S1 at
                    // t1 and S2 at t2 with t2 later set Status to S2 and CancellationTime to t2.
                    // Records without logs keep their stored values.
                    var log = logs.Where(l => l.RecordId == res.Id).OrderByDescending(l => l.Timestamp).FirstOrDefault();
                    if (log != null)
                    {
                        res.CancellationTime = log.Timestamp;
                        res.Status = log.Status;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Counts on the record collection alone; the status logs are not consulted.
        /// </summary>
        internal virtual async Task<long> CountRecordsByFilter(FilterDefinition<RENRILIORecord> filter)
        {
            return await _mongoCollection.Find(filter).CountDocumentsAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// The caller appends stages to a disk-enabled aggregation over the record collection; the
        /// whole result is loaded into memory before it is returned.
        /// </summary>
        internal virtual async Task<IEnumerable<TFinalProjection>> ExecuteAggregation<TFinalProjection>(Func<IAggregateFluent<RENRILIORecord>, IAggregateFluent<TFinalProjection>> func)
        {
            var aggregateFluent = func(_mongoCollection.Aggregate(new AggregateOptions { AllowDiskUse = true }));
            return await aggregateFluent.ToListAsync().ConfigureAwait(false);
        }
        #region getters
        /// <summary>
        /// Loads records through the given Tarantool function. With fillData, the BSON body of
        /// JSON-typed records is then read from Mongo.
        /// </summary>
        internal virtual async Task<IEnumerable<RENRILIORecord>> GetRecordsById(RENRILIOId id, GetRecordsByIdFuncNames funcName, bool fillData = false)
        {
            // Fetched outside the sensor's using block; the null check inside the try routes a
            // missing box through the exception processors.
            var box = _boxFactory.GetBox();
            try
            {
                using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + funcName.ToString()))
                {
                    if (box == null) throw new Exception("Bad box!");
                    // The reply's second inner tuple has four fields here, against seven in the
                    // tuples sent by AddRecords and ReplaceRecords; the records are built from
                    // this read shape.
                    var renrilioRecordsTuple = await box.Call<TarantoolTuple<byte[]>,
                        TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>, TarantoolTuple<UInt64, UInt64?, UInt64?, UInt64?>, TarantoolTuple<Int64, long>, TarantoolTuple<Int64, byte[], long>, TarantoolTuple<UInt64?, double?, double?, double?, double?, byte[]>>[]>(
                            funcName.ToString(),
                            TarantoolTuple.Create(id.ToByteArray())).ConfigureAwait(false);

                    // Lazy Select: without fillData, each enumeration of the returned sequence
                    // builds new RENRILIORecord objects from the tuples, so edits to one
                    // enumeration's objects are not seen by the next.
                    var renrilioRecordsResult = renrilioRecordsTuple.Data[0].Select(t => new RENRILIORecord(t));

                    return fillData ? await FillData(renrilioRecordsResult).ConfigureAwait(false) : renrilioRecordsResult;
                }
            }
            catch (Exception ex)
            {
                TarantoolException.ProcessException(ex);
                MongoDBException.ProcessException(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Current active records come from the router mask function at the present UTC time.
        /// headerOnly filters to header records after the fetch, and fillData is applied before
        /// that filter.
        /// </summary>
        internal virtual async Task<IEnumerable<RENRILIORecord>> GetPatientsActiveRecords(UInt64 patientId, bool fillData = false, bool headerOnly = false)
        {
            if (headerOnly) return (await GetPatientMask(patientId, DateTime.UtcNow, GetPatientMaskFuncNames.get_pat_mask_router, fillData).ConfigureAwait(false)).Where(r => r.IsHeader);
            else return await GetPatientMask(patientId, DateTime.UtcNow, GetPatientMaskFuncNames.get_pat_mask_router, fillData).ConfigureAwait(false);
        }
        /// <summary>
        /// Loads a patient's records through the named Tarantool function, filtered by an optional
        /// status and an entity id. A null status is sent as null.
        /// </summary>
        internal virtual async Task<IEnumerable<RENRILIORecord>> GetPatientsRecordsByStatusAndEntity(UInt64 patientId, RENRILIODataStatus? status, RENRILIOId entity, GetRecordsForPatientsFuncNames funcName, bool fillData = false)
        {
            var sensor = _measurerProvider?.GetHistogram("renrilio_" + funcName.ToString());
            try
            {
                var box = _boxFactory.GetBox();
                try
                {

                    Int64? intStatus = null;
                    if (status != null) intStatus = (Int64)status;

                    if (box == null) throw new Exception("Bad box!");

                    // Same read tuple shape as GetRecordsById; the first element of the reply is
                    // the record array.
                    var recordsTarantoolTuple = (await box.Call<TarantoolTuple<UInt64, Int64?, byte[]>,
                        TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>, TarantoolTuple<UInt64, UInt64?, UInt64?, UInt64?>, TarantoolTuple<Int64, long>, TarantoolTuple<Int64, byte[], long>, TarantoolTuple<UInt64?, double?, double?, double?, double?, byte[]>>[]>
                        (funcName.ToString(),
                            TarantoolTuple.Create(patientId, intStatus, entity.ToByteArray())).ConfigureAwait(false)).Data[0];

                    var recordsResult = recordsTarantoolTuple.Select(t => new RENRILIORecord(t));

                    return fillData ? await FillData(recordsResult).ConfigureAwait(false) : recordsResult;
                }
                catch (Exception ex)
                {
                    TarantoolException.ProcessException(ex);
                    MongoDBException.ProcessException(ex);
                    throw ex;
                }
            }
            finally
            {
                sensor?.Dispose();
            }
        }
        /// <summary>
        /// Returns the records active for a patient at a given moment. The Mongo path is used when
        /// forceMongo is set or funcName is one of the two Mongo names; otherwise the named
        /// Tarantool function is called.
        /// </summary>
        internal virtual async Task<IEnumerable<RENRILIORecord>> GetPatientMask(UInt64 patientId, DateTime timestamp, GetPatientMaskFuncNames funcName, bool fillData = false, bool forceMongo = false)
        {
            var box = _boxFactory.GetBox();
            try
            {
                // With forceMongo and a Tarantool function name, the Mongo query still runs, and
                // its metric is named after that function.
                if (forceMongo || funcName == GetPatientMaskFuncNames.get_pat_mask_mongo || funcName == GetPatientMaskFuncNames.get_pat_mask_mongo_headers)
                {
                    using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + funcName.ToString()))
                    {
                        // A record counts as active when CreationTime is at or before the moment
                        // and CancellationTime is at or after it.
                        var filter = Builders<RENRILIORecord>.Filter.Eq(r => r.PatientId, patientId);
                        filter &= Builders<RENRILIORecord>.Filter.Lte(r => r.CreationTime, timestamp);
                        filter &= Builders<RENRILIORecord>.Filter.Gte(r => r.CancellationTime, timestamp);
                        // Going through GetRecordsByFilter applies the newest status log to each
                        // record. The default arguments mean no limit and no skip.
                        var result = await GetRecordsByFilter(filter, default, default);
                        // Only the Mongo headers variant filters to header records here; Tarantool
                        // results are returned as the function sends them.
                        return funcName == GetPatientMaskFuncNames.get_pat_mask_mongo_headers ? result.Where(r => r.IsHeader) : result;
                    }
                }
                else
                {
                    var argPatId = RENRILIORecord.GetPatientId(patientId);
                    var unixSeconds = RENRILIORecord.GetTime(timestamp);
                    var functionName = funcName.ToString();
                    // Router functions take the raw patient id, its RENRILIORecord.GetPatientId form
                    // and GetTime of the moment. The other functions take the patient id and raw
                    // ticks.
                    if (funcName == GetPatientMaskFuncNames.get_pat_mask_router || funcName == GetPatientMaskFuncNames.get_pat_mask_router_headers)
                    {
                        using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + functionName))
                        {
                            if (box == null) throw new Exception("Bad box!");
                            // Router call: patient id plus two double arguments, the GetPatientId
                            // form and the GetTime form of the moment.
                            var tuples = (await box.Call<TarantoolTuple<UInt64, double, double>,
                                TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>, TarantoolTuple<UInt64, UInt64?, UInt64?, UInt64?>, TarantoolTuple<Int64, long>, TarantoolTuple<Int64, byte[], long>, TarantoolTuple<UInt64?, double?, double?, double?, double?, byte[]>>[]>(
                                    functionName,
                                    TarantoolTuple.Create(patientId, argPatId, unixSeconds)).ConfigureAwait(false)).Data[0];

                            var results = tuples.Select(t => new RENRILIORecord(t));

                            return fillData ? await FillData(results).ConfigureAwait(false) : results;
                        }
                    }
                    else
                    {
                        using (var sensor = _measurerProvider?.GetHistogram("renrilio_" + functionName))
                        {
                            if (box == null) throw new Exception("Bad box!");
                            // Non-router call: patient id and the moment as raw ticks.
                            var tuples = (await box.Call<TarantoolTuple<UInt64, Int64>,
                                TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>, TarantoolTuple<UInt64, UInt64?, UInt64?, UInt64?>, TarantoolTuple<Int64, long>, TarantoolTuple<Int64, byte[], long>, TarantoolTuple<UInt64?, double?, double?, double?, double?, byte[]>>[]>
                            (functionName,
                                TarantoolTuple.Create(patientId, timestamp.Ticks)).ConfigureAwait(false)).Data[0];

                            var results = tuples.Select(t => new RENRILIORecord(t));

                            return fillData ? await FillData(results).ConfigureAwait(false) : results;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TarantoolException.ProcessException(ex);
                MongoDBException.ProcessException(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Reads a patient's records straight from Mongo, with either time bound optional and both
        /// inclusive on CreationTime. Unlike GetRecordsByFilter, no status logs are applied. No
        /// sort is given, so the order, and with it what skip and limit select, is up to the
        /// server.
        /// </summary>
        internal virtual async Task<IEnumerable<RENRILIORecord>> GetPatientRecordsForPeriod(UInt64 patientId, DateTime? minTime, DateTime? maxTime, int? limit = null, int? skip = null, bool feelProtos = false, bool headerOnly = false)
        {
            var sensor = _measurerProvider?.GetHistogram($"renrilio_{nameof(GetPatientRecordsForPeriod)}");
            try
            {
                FilterDefinition<RENRILIORecord> filter = Filter.Eq(r => r.PatientId, patientId);
                if (minTime != null) filter &= Filter.Gte(r => r.CreationTime, minTime.Value);
                if (maxTime != null) filter &= Filter.Lte(r => r.CreationTime, maxTime.Value);

                var result = await _mongoCollection.Find(filter).Limit(limit).Skip(skip).ToListAsync().ConfigureAwait(false);
                // The header filter runs after limit and skip, so fewer than limit records can be
                // returned even when more header records exist.
                return headerOnly ? result.Where(r => r.IsHeader) : result;
            }
            catch (Exception ex)
            {
                TarantoolException.ProcessException(ex);
                MongoDBException.ProcessException(ex);
                throw ex;
            }
            finally
            {
                sensor?.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// Adds BSON bodies from Mongo to the records whose parsing prompt declares JSON content
        /// and returns the records as a list in their original order. Other records pass through
        /// unchanged, and with no JSON records no query is made.
        /// </summary>
        internal virtual async Task<IEnumerable<RENRILIORecord>> FillData(IEnumerable<RENRILIORecord> records)
        {
            try
            {
                // Materializes the records once. The Where below enumerates the input a second
                // time, but only Ids are taken from that pass, so the bodies land on the objects
                // in result.
                var result = records.ToList();
                var recordsForMongo = records.Where(r => r.ParsingPromt.BsonContentType == BsonContentType.Json).ToList();
                var ids = recordsForMongo.Select(r => r.Id).ToList();
                if (recordsForMongo.Any())
                {
                    using (var sensor = _measurerProvider?.GetHistogram("renrilio_read_from_mongo"))
                    {
                        // One query by Id, projected to the BSON content, for all JSON records at
                        // once.
                        foreach (var bsonRecord in await _mongoCollection.Find(Builders<RENRILIORecord>.Filter.In(r => r.Id, ids)).Project(Projections.BsonProjection).ToListAsync().ConfigureAwait(false))
                        {
                            // FindIndex returns the first matching position, so if an id appears
                            // more than once only its first record gets the body.
                            var index = result.FindIndex(r => r.Id == bsonRecord.Id);
                            result[index].BsonValue = bsonRecord.BsonValue;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                TarantoolException.ProcessException(ex);
                MongoDBException.ProcessException(ex);
                throw ex;
            }
        }

        public enum RepoType { Common, Mongo }
    }
}
