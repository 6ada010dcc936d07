/*
 * Reads patient records from a MongoDB-backed repository and returns them as lists, counts, time
 * charts and statistics. Patient and header lookups pick a named repository function, such as a
 * headers-only or a single-record variant, and forward their arguments to it. Filter reads make a
 * second query against the status change log collection and copy the newest entry's status and
 * timestamp onto each record. Lite reads, counts, charts and statistics all start with
 * SetCommonAggregation followed by SetFinalStep and differ only in the last stage. Charts turn
 * grouped date strings back into points and, for weekly width, merge daily points into
 * Monday-start weeks in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.CoreLib.Services.Repositories;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Utils;
using RENRILIO.CoreLib.Models.Measurer;
using MongoDB.Driver;
using RENRILIO.CoreLib.Services.Extensions;
using RENRILIO.CoreLib.Services.Repositories.Enums;
using SM.Logging;
using MongoDB.Bson;

namespace RENRILIO.CoreLib.Services
{
    public class RENRILIOReader : IEMCReader
    {
        /// <summary>
        /// Used in two ways: through its query methods, and directly through its _mongoCollection
        /// and _mongoLogsCollection fields for aggregations and status log lookups.
        /// </summary>
        private readonly RENRILIORecordsRepository _renrilioRecordsRepository;

        /// <summary>
        /// Every use goes through the null-conditional operator, so a null logger turns logging off
        /// without causing errors.
        /// </summary>
        private readonly ILogger<RENRILIOReader> _logger;

        public RENRILIOReader(RENRILIORecordsRepository repo, ILogger<RENRILIOReader> logger)
        {
            _renrilioRecordsRepository = repo;
            _logger = logger;
        }

        /// <summary>
        /// Forwards the patient, entity and optional status to the repository unchanged; a null
        /// status is passed on as null.
        /// </summary>
        public async Task<bool> CheckPatientsEntity(ulong patientId, RENRILIOId entityId, RENRILIODataStatus? status = null) => await _renrilioRecordsRepository.CheckPatientsEntity(patientId, entityId, status);

        public async Task<IEnumerable<RENRILIORecord>> GetPatientMask(ulong patientId, DateTime timestamp, bool feelProtos = false, bool headerOnly = false)
        {
            // The event id is built from the method name and attached to both the debug entry and
            // the error entry, so the two can be matched in the logs.
            var id = EvId.Get(m_Event: nameof(GetPatientMask));
            try
            {
                _logger?.LogDebug(id, "{patientId} {timestamp} {feelProtos} {headerOnly}", patientId, timestamp, feelProtos, headerOnly);
                // headerOnly selects which repository function runs, get_pat_mask_router_headers
                // or get_pat_mask_router; the timestamp and feelProtos flag go through unchanged.
                return await _renrilioRecordsRepository.GetPatientMask(patientId, timestamp, headerOnly ? GetPatientMaskFuncNames.get_pat_mask_router_headers : GetPatientMaskFuncNames.get_pat_mask_router, feelProtos);
            }
            catch (Exception ex)
            {
                _logger?.LogError(id, ex, "Error!");
                // Any repository failure is logged once here and then rethrown to the caller.
                throw ex;
            }
        }

        public async Task<IEnumerable<RENRILIORecord>> GetPatientsRecordsByEntity(ulong patientId, ulong entity, bool feelProtos = false)
        {
            var id = EvId.Get(m_Event: nameof(GetPatientsRecordsByEntity));
            try
            {
                _logger?.LogDebug(id, "{patientId} {entity} {feelProtos}", patientId, entity, feelProtos);
                // Calls the status-and-entity query with a null status, so records are not
                // narrowed by status and this method adds its own log entry before that call's
                // entry.
                return await GetPatientsRecordsByStatusAndEntity(patientId, null, entity, feelProtos);
            }
            catch (Exception ex)
            {
                _logger?.LogError(id, ex, "Error!");
                throw ex;
            }
        }

        public async Task<IEnumerable<RENRILIORecord>> GetPatientsRecordsByStatusAndEntity(ulong patientId, RENRILIODataStatus? status, ulong entity, bool feelProtos = false)
        {
            var id = EvId.Get(m_Event: nameof(GetPatientsRecordsByStatusAndEntity));
            try
            {
                _logger?.LogDebug(id, "{patientId} {status} {feelProtos} {entity}", patientId, status, feelProtos, entity);
                // Uses the get_pat_status_entity repository function, which GetPatientsData below
                // also uses.
                return await _renrilioRecordsRepository.GetPatientsRecordsByStatusAndEntity(patientId, status, entity, GetRecordsForPatientsFuncNames.get_pat_status_entity, feelProtos);
            }
            catch (Exception ex)
            {
                _logger?.LogError(id, ex, "Error!");
                throw ex;
            }
        }
        public async Task<IEnumerable<RENRILIORecord>> GetRecordsByHeaderId(RENRILIOId headerId, bool feelProtos = false)
        {
            var id = EvId.Get(m_Event: nameof(GetRecordsByHeaderId));
            try
            {
                _logger?.LogDebug(id, "{headerId} {feelProtos}", headerId, feelProtos);
                // Shares GetRecordsById with GetRecordById; only the function name differs, and
                // here it selects every record under the header.
                return await _renrilioRecordsRepository.GetRecordsById(headerId, GetRecordsByIdFuncNames.get_records_by_header_id, feelProtos);
            }
            catch (Exception ex)
            {
                _logger?.LogError(id, ex, "Error!");
                throw ex;
            }
        }
        public async Task<RENRILIORecord> GetRecordById(RENRILIOId id, bool feelProtos = false)
        {
            var eventId = EvId.Get(m_Event: nameof(GetRecordById));
            try
            {
                _logger?.LogDebug(eventId, "{id} {feelProtos}", id, feelProtos);
                // Takes the first element of the result list, so an empty result raises an
                // out-of-range exception, which the catch below logs and rethrows.
                return (await _renrilioRecordsRepository.GetRecordsById(id, GetRecordsByIdFuncNames.get_record_by_id, feelProtos)).ToList()[0];
            }
            catch (Exception ex)
            {
                _logger?.LogError(eventId, ex, "Error!");
                throw ex;
            }
        }
        /// <summary>
        /// Makes the same repository call as GetPatientsRecordsByStatusAndEntity, but with no event
        /// id, no debug entry and no try/catch.
        /// </summary>
        public async Task<IEnumerable<RENRILIORecord>> GetPatientsData(ulong patientId, ulong entity, RENRILIODataStatus? status = null, bool feelProtos = false) =>
            await _renrilioRecordsRepository.GetPatientsRecordsByStatusAndEntity(patientId, status, entity, GetRecordsForPatientsFuncNames.get_pat_status_entity, feelProtos);

        /// <summary>
        /// Both time bounds, limit and skip are nullable and are passed straight to the repository,
        /// which decides what a null bound means.
        /// </summary>
        public async Task<IEnumerable<RENRILIORecord>> GetPatientRecordsByPeriod(ulong patientId, DateTime? minTime, DateTime? maxTime, int? limit = null, int? skip = null, bool feelProtos = false, bool headerOnly = false) =>
          await _renrilioRecordsRepository.GetPatientRecordsForPeriod(patientId, minTime, maxTime, limit, skip, feelProtos, headerOnly);

        public async Task<IEnumerable<RENRILIORecord>> GetPatientsActiveRecords(ulong patientId, bool feelProtos = false, bool headerOnly = false) =>
            await _renrilioRecordsRepository.GetPatientsActiveRecords(patientId, feelProtos, headerOnly);

        public async Task<List<RENRILIORecord>> GetRecordsByHeaderExtended(RENRILIOId headerId, GetRecordsByHeaderIdMeasurer measurerConfig = null)
        {
            // The histogram is only created when a measurer config is given, and it measures just
            // the header-id read on the next line, not the filter fallback.
            var measurer = measurerConfig?.MeasurerProvider.GetHistogram(measurerConfig.GetHeaderIdReadMeasusrerName);
            // Always asks for protos here, whatever the caller wanted, because the extended header
            // read passes feelProtos as true.
            var headersRecords = await GetRecordsByHeaderId(headerId, feelProtos: true);
            measurer?.Dispose();
            // If the header lookup finds nothing, a second try is made through a filter holding
            // just this header id; that path also overlays status log data.
            if (!headersRecords.Any())
            {
                Filter filter = new Filter();
                filter.HeadersIds.Add(headerId);
                headersRecords = await GetRecordsByFilter(filter);
            }
            return headersRecords.ToList();
        }

        public async Task<Dictionary<RENRILIOId, List<RENRILIORecord>>> GetRecordsByHeadersExtended(HashSet<RENRILIOId> headerIds, GetRecordsByHeaderIdMeasurer measurerConfig = null)
        {
            Dictionary<RENRILIOId, List<RENRILIORecord>> result = new Dictionary<RENRILIOId, List<RENRILIORecord>>();
            // Headers are read one after another, each awaited in turn; because the keys come from
            // a HashSet, Add never meets a duplicate key.
            foreach (RENRILIOId headerId in headerIds)
            {
                var records = await GetRecordsByHeaderExtended(headerId, measurerConfig);
                result.Add(headerId, records);
            }
            return result;
        }

        public async Task<List<RENRILIORecord>> GetRecordsByFilterExtended(Filter filter, bool tryGetAll = false, GetRecordsByHeaderIdMeasurer measurerConfig = null)
        {
            // With tryGetAll and at least one header id, only HeadersIds is used, and limit, skip
            // and other filter fields are left out; otherwise the whole filter goes to
            // GetRecordsByFilter.
            if (tryGetAll && filter.HeadersIds.Any())
            {
                List<RENRILIORecord> result = new List<RENRILIORecord>();
                // The per-header lists are joined in dictionary enumeration order, not sorted.
                foreach (var hr in await GetRecordsByHeadersExtended(filter.HeadersIds, measurerConfig))
                    result.AddRange(hr.Value);
                return result;
            }
            else
            {
                return await GetRecordsByFilter(filter);
            }
        }
        public async Task<List<RENRILIORecord>> GetRecordsByFilter(Filter filter)
        {
            // Desc chooses between the descending and ascending record sortings; limit and skip
            // are applied by the repository in this same query.
            var records = await _renrilioRecordsRepository.GetRecordsByFilter(filter.GetMainFilter(true), filter.Limit, filter.Skip, filter.Desc ? Sortings.RENRILIORecordDesc : Sortings.RENRILIORecordAsc);

            List<RENRILIOId> idsArray = records.Select(r => r.Id).ToList();
            List<RENRILIORecordStatusChangeLog> logs = new List<RENRILIORecordStatusChangeLog>();
            if (idsArray.Any())
            {
                // One query fetches status change logs for every returned record id at once,
                // instead of one query per record.
                var tempLogs = await _renrilioRecordsRepository._mongoLogsCollection.Find(Builders<RENRILIORecordStatusChangeLog>.Filter.In(l => l.RecordId, idsArray)).ToListAsync();
                if (tempLogs.Any())
                    logs.AddRange(tempLogs);
                else return records;
                foreach (var record in records)
                {
                    // Only the newest log entry by Timestamp counts; for example, with entries at
                    // 10:00 and 12:00, the 12:00 entry's status and timestamp are copied onto the
                    // record.
                    var log = logs.Where(l => l.RecordId == record.Id).OrderByDescending(l => l.Timestamp).FirstOrDefault();
                    if (log != null)
                    {
                        // The log timestamp is stored as CancellationTime whatever status that
                        // entry holds.
                        record.CancellationTime = log.Timestamp;
                        record.Status = log.Status;
                    }
                }
            }

            return records;
        }

        public async Task<List<RENRILIORecord.RENRILIORecordLite>> GetRecordsByFilterLite(FilterExtendedForLite filter)
        {
            List<RENRILIORecord.RENRILIORecordLite> res = new List<RENRILIORecord.RENRILIORecordLite>();
            // Runs the shared aggregation prefix, sorts, then applies skip and limit, and finally
            // projects the grouped rows down to their Records element as Lite records.
            var rows = await _renrilioRecordsRepository.ExecuteAggregation(a => a.SetCommonAggregation(filter, _renrilioRecordsRepository._mongoCollection).SetFinalStep(_renrilioRecordsRepository._mongoCollection, filter.LastStep).Sort(filter.Desc ? Sortings.RENRILIORecordRootGroupingUnwindedSortingDesc : Sortings.RENRILIORecordRootGroupingUnwindedSortingAsc).Skip(filter.Skip).Limit(filter.Limit).Project<RENRILIORecord.RENRILIORecordLite>(Builders<RENRILIORecord.RENRILIORecordLiteGroupingUnwinded>.Projection.Expression(r => r.Records)));
            // Log lookup keys prefer IdForUnwind over Id; rows where both are empty add no key.
            var idsArray = rows.Where(t => !t.Id.IsEmpty || !t.IdForUnwind.IsEmpty).Select(r => { if (!r.IdForUnwind.IsEmpty) { return r.IdForUnwind; } else { return r.Id; } }).ToList();
            List<RENRILIORecordStatusChangeLog> logs = new List<RENRILIORecordStatusChangeLog>();
            if (idsArray.Any())
            {
                var tempLogs = await _renrilioRecordsRepository._mongoLogsCollection.Find(Builders<RENRILIORecordStatusChangeLog>.Filter.In(l => l.RecordId, idsArray)).ToListAsync();
                if (tempLogs.Any())
                    logs.AddRange(tempLogs);
            }

            if (rows.Any())
            {
                foreach (var record in rows)
                {
                    // Every row from the main query is marked as a Target, so callers can tell it
                    // apart from the Assistant rows added below.
                    record.AdditionalStatus = RENRILIORecordAdditionalStatus.Target;
                    // An empty Id is replaced by IdForUnwind, so the log match on the next lines
                    // uses the same key that was sent to the log query.
                    if (record.Id.IsEmpty)
                    {
                        if (!record.IdForUnwind.IsEmpty)
                            record.Id = record.IdForUnwind;
                    }
                    var log = logs.Where(l => l.RecordId == record.Id).OrderByDescending(l => l.Timestamp).FirstOrDefault();
                    if (log != null)
                    {
                        record.CancellationTime = log.Timestamp;
                        record.Status = log.Status;
                    }
                    res.Add(record);
                }
            }

            // Root ids are taken after the Target rows are built, so the extra request only
            // reaches records that share a root with a returned row.
            List<RENRILIOId> tempRootIds = res.Select(r => r.RootId).ToList();
            if (filter.FilterForAdditionalRequest != null)
            {
                // The extra filter is ANDed with the root-id restriction; if there are no root
                // ids, the MongoDB $in matches nothing and no Assistant rows are added.
                var req = filter.FilterForAdditionalRequest.GetFullFilter(true);
                req &= Builders<RENRILIORecord>.Filter.In(r => r.RootId, tempRootIds);
                // This aggregation only matches and projects; it has no sort, skip or limit, and
                // status logs are not applied to its rows.
                var assist = await _renrilioRecordsRepository.ExecuteAggregation(a =>
                a.Match(req)
                .Project<RENRILIORecord.RENRILIORecordLite>(Builders<RENRILIORecord>.Projection.Expression(r => new RENRILIORecord.RENRILIORecordLite()
                {
                    Id = r.Id,
                    StartId = r.StartId,
                    EndId = r.EndId,
                    ParentId = r.ParentId,
                    HeaderId = r.HeaderId,
                    ClinicId = r.ClinicId,
                    DepartmentId = r.DepartmentId,
                    PatientId = r.PatientId,
                    DoctorId = r.DoctorId,
                    Value = r.Value,
                    ParsingPromt = r.ParsingPromt,
                    RootId = r.RootId,
                    Level = r.Level,
                    Status = r.Status,
                    CreationTime = r.CreationTime,
                    CancellationTime = r.CancellationTime,
                    ValueA = r.ValueA,
                    ValueB = r.ValueB,
                    ValueC = r.ValueC,
                    ValueD = r.ValueD,
                    BsonValue = r.BsonValue
                })));

                foreach (var a in assist)
                {
                    a.AdditionalStatus = RENRILIORecordAdditionalStatus.Assistant;
                }

                if (assist.Any())
                {
                    // Assistant rows are added after all Target rows, so the result keeps that
                    // order.
                    res.AddRange(assist);
                }
            }

            return res;
        }

        public async Task<long> CountRecordsByFilterLite(FilterExtendedForLite filter)
        {
            // Grouping on the constant 1 makes one group that counts every document left by the
            // shared pipeline.
            var groups = await _renrilioRecordsRepository.ExecuteAggregation(a => a.SetCommonAggregation(filter, _renrilioRecordsRepository._mongoCollection).SetFinalStep(_renrilioRecordsRepository._mongoCollection, filter.LastStep).Group(r => 1, g => new RENRILIORecord.RENRILIORecordLookupByRootIdCountProjection { _id = 1, Count = g.Count() }));
            // When the pipeline leaves no documents, no group is produced, so the count is
            // reported as zero.
            return groups.Any() ? groups.First().Count : 0L;
        }

        public async Task<TimeChart> GetChartByFilterLite(FilterExtendedForLite filter, TimeIntegrationRectangleWidth rectangleWidth = TimeIntegrationRectangleWidth.Hour)
        {
            // The grouping stage comes as a JSON string from GetFinalGrouping, with the
            // unwound-projection field path, because this pipeline ends with records nested under
            // Records.
            var buckets = await _renrilioRecordsRepository.ExecuteAggregation<BsonDocument>(a => a.SetCommonAggregation(filter, _renrilioRecordsRepository._mongoCollection).SetFinalStep(_renrilioRecordsRepository._mongoCollection, filter.LastStep).Group(GetFinalGrouping(rectangleWidth, AggregationExitType.RENRILIORecordLookupByRootIdUnwindProjection)));
            // Groups whose _id is null are dropped, which means records with no CreationTime are
            // not charted. Each remaining key is the formatted date string built by
            // GetFinalGrouping. The key is parsed back to a DateTime, and the count is parsed to an
            // int.
            var finalResult = buckets.Where(f => !f.GetValue("_id").IsBsonNull && f.GetValue("_id").ToString() != "BsonNull").Select(f => new TimeChartPoint { Time = DateTimeParser.Parse(f.GetValue("_id").ToString()), Value = int.Parse(f.GetValue("count").ToString()) }).ToList();
            // Ascending order is needed because the weekly merge below walks the points in order
            // and compares each one only with the current bucket.
            finalResult.Sort((x, y) =>
            {
                // Put timing in increasing order
                if (x.Time < y.Time)
                    return -1;
                if (x.Time > y.Time)
                    return 1;
                // Timings are equal, return 0
                return 0;
            });
            // Weekly charts are grouped by day in the database and merged here into weeks that
            // start on Monday.
            if (rectangleWidth == TimeIntegrationRectangleWidth.Week && finalResult.Count > 0)
            {
                List<TimeChartPoint> changedResult = new List<TimeChartPoint>();
                var tempElement = new TimeChartPoint
                {
                    Time = finalResult[0].Time.Date.AddDays(-(((int)finalResult[0].Time.Date.DayOfWeek + 6) % 7)),
                    Value = finalResult[0].Value
                };
                for (int i = 1; i < finalResult.Count; i++)
                {

                    // A Monday point always closes the current bucket and starts a new one at its
                    // own date.
                    if (finalResult[i].Time.DayOfWeek == DayOfWeek.Monday)
                    {
                        changedResult.Add(tempElement);
                        tempElement = new TimeChartPoint { Time = finalResult[i].Time.Date, Value = finalResult[i].Value };
                    }
                    else
                    {
                        // Any non-Monday day in a later week is at least 8 days after the bucket's
                        // Monday, so more than 7 days means a new week that had no Monday point
                        // and is snapped back to its Monday.
                        if (finalResult[i].Time.Date.Subtract(tempElement.Time).TotalDays > 7)
                        {
                            changedResult.Add(tempElement);
                            tempElement = new TimeChartPoint
                            {
                                Time = finalResult[i].Time.Date.AddDays(-(((int)finalResult[i].Time.Date.DayOfWeek + 6) % 7)),
                                Value = finalResult[i].Value
                            };

                        }
                        else
                        {
                            // Days in the same week as the bucket add their counts to it; for
                            // example, Tuesday 3 and Thursday 5 give a week value of 8.
                            tempElement.Value += finalResult[i].Value;
                        }
                    }

                }
                // The last open bucket is only added after the loop, so it is never dropped.
                changedResult.Add(tempElement);
                finalResult = changedResult;
            }
            return new TimeChart { Points = finalResult };
        }

        public async Task<StatResult> GetStatisticByFilterLite(FilterExtendedForLite filter, StatisticRequestType reqType = StatisticRequestType.CountEndIds)
        {
            var res = await _renrilioRecordsRepository.ExecuteAggregation(a => a.SetCommonAggregation(filter, _renrilioRecordsRepository._mongoCollection).SetFinalStep(_renrilioRecordsRepository._mongoCollection, filter.LastStep).SetFinalGrouping(reqType));
            // When Id is null, the entity is taken from EndId, and a missing Value1 becomes 0.
            return new StatResult { Result = res.Select(r => new StatElement { Entity = r.Id == null ? r.EndId : r.Id.Value, Value = r.Value1.GetValueOrDefault(), Count = r.Count }).ToList() };
        }

        /// <summary>
        /// Not async: bad arguments throw at once on the caller's thread instead of coming back as
        /// a faulted task.
        /// </summary>
        public Task<IEnumerable<DoctorChart>> GetDoctorsStatistic(IEnumerable<ulong> doctorsIds, IEnumerable<RENRILIOId> entitiesForCount, DateTime startTime, DateTime endTime)
        {
            // Requires at least one doctor, at least one entity, and a start strictly before the
            // end; equal times are rejected too.
            if (doctorsIds.Any() && entitiesForCount.Any() && startTime < endTime)
            {
                return _renrilioRecordsRepository.GetDoctorsStatistic(doctorsIds, entitiesForCount, startTime, endTime);
            }
            else
            {
                throw new ArgumentException("Плохие параметры запроса статистики по врачу!");
            }
        }


        public async Task<List<(RENRILIOId el, bool result)>> CheckPatientsEntities(ulong patientId, IEnumerable<RENRILIOId> entitiesIds, RENRILIODataStatus? status)
        {
            return await _renrilioRecordsRepository.CheckPatientsEntities(patientId, entitiesIds, status);
        }

        /// <summary>
        /// Builds the $group stage as JSON that counts documents per formatted creation time; the
        /// two exit types differ only in whether the date is read from the top level or from under
        /// Records.
        /// </summary>
        private static string GetFinalGrouping(TimeIntegrationRectangleWidth rectangleWidth, AggregationExitType exitType)
        {
            string result;
            switch (exitType)
            {
                case AggregationExitType.RENRILIORecord:
                    switch (rectangleWidth)
                    {
                        case TimeIntegrationRectangleWidth.Hour:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d %H:00:00\", date: \"$CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        case TimeIntegrationRectangleWidth.Day:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d 00:00:00\", date: \"$CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        case TimeIntegrationRectangleWidth.Week:
                            // Week uses the same daily format as Day, because weeks are put
                            // together in memory by GetChartByFilterLite.
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d 00:00:00\", date: \"$CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        case TimeIntegrationRectangleWidth.Month:
                            // Month fixes the day to 01, so every record in a month shares one
                            // key, for example all of March under the 1st of March.
                            result = "{_id:{$dateToString:{format: \"%Y-%m-01 00:00:00\", date: \"$CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        default:
                            // Any width not listed falls back to hourly buckets.
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d %H:00:00\", date: \"$CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                    }
                    return result;
                case AggregationExitType.RENRILIORecordLookupByRootIdUnwindProjection:
                    switch (rectangleWidth)
                    {
                        case TimeIntegrationRectangleWidth.Hour:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d %H:00:00\", date: \"$Records.CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        case TimeIntegrationRectangleWidth.Day:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d 00:00:00\", date: \"$Records.CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        case TimeIntegrationRectangleWidth.Week:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d 00:00:00\", date: \"$Records.CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        case TimeIntegrationRectangleWidth.Month:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-01 00:00:00\", date: \"$Records.CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                        default:
                            result = "{_id:{$dateToString:{format: \"%Y-%m-%d %H:00:00\", date: \"$Records.CreationTime.DateTime\"}}, count:{ $sum: 1}}";
                            break;
                    }
                    return result;
                default:
                    // Exit types other than these two have no grouping and are rejected.
                    throw new ArgumentException("AggregationExitType is unspec!");
            }
        }
    }
}
