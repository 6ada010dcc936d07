/*
 * Builds MongoDB aggregation pipelines over the RENRILIORecord collection through the driver's
 * fluent IAggregateFluent API; nothing runs until a caller executes the returned pipeline.
 * SetCommonAggregation picks a pipeline shape from filter.StepType. The shapes mix matches,
 * groupings by Id, RootId or HeaderId, average-level checks, self-lookups into the same collection
 * and unwinds, and each branch ends with RENRILIORecordLiteGroupingUnwinded documents that each
 * wrap one record. The types let SetFinalStep follow it and optionally swap those records for
 * their header records, and SetFinalGrouping then turns the stream into counts or sums keyed by
 * EndId or DoctorId. The three GetFinalFilters builders hold the same level, status and ValueA
 * conditions for the three document shapes the pipelines pass through.
 */
using System;
using System.Linq;
using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Models;
using static RENRILIO.CoreLib.Data.RENRILIORecord;
using RENRILIO.CoreLib.Services.Repositories.Enums;
using MongoDB.Driver.Linq;

namespace RENRILIO.CoreLib.Services.Extensions
{
    /// <summary>
    /// Holds no state. Every method either appends stages to a pipeline the caller owns or builds a
    /// filter for one, so calling a method twice adds its stages twice.
    /// </summary>
    internal static class AggregationPipelinesExtensions
    {
        /// <summary>
        /// Appends one or two $group stages chosen by requestType and yields
        /// RENRILIORecordEntityProjection rows; fields a branch leaves unset keep their defaults.
        /// Two-stage branches collapse a compound key first and then count the survivors, so their
        /// Count is a count of distinct keys, not of records. For one EndId whose ValueA values are
        /// 5, null and 3, CountEndIds gives Count 2 (non-null) and Value1 1 (null). SumValueA gives
        /// Value1 8 because null adds 0, and the fallback gives Value1 3. The doctor branches key
        /// on DoctorId, write it to Id, and put into Value1 a count of records, distinct patients
        /// or distinct StartIds.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordEntityProjection> SetFinalGrouping(this IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> aggregate, StatisticRequestType requestType = StatisticRequestType.CountEndIds)
        {
            // Traced on one EndId E1 whose records have (StartId, ValueA) = (S1, 5), (S1, 5), (S2,
            // 5), (S2, 7). CountEndIdsGroupedByMaxValueA first builds (E1,5,S1), (E1,5,S2) and
            // (E1,7,S2), then counts StartIds per value, giving E1/5/Count 2 and E1/7/Count 1.
            // CountEndIdsDistinctByStartIdGroupedByMaxValueA first takes each StartId's maximum,
            // S1→5 and S2→7, giving E1/5/1 and E1/7/1. CountEndIdsDistinctByStartId gives E1/Count
            // 2, and CountEndIdsSeparatedByValueA gives E1/5/Count 3 and E1/7/Count 1.
            return requestType switch
            {
                StatisticRequestType.CountEndIdsGroupedByMaxValueA => aggregate
                    .Group(r => new ValueAEndIdStartIdGroupingKey() { EndId = r.Records.EndId, ValueA = r.Records.ValueA, StartId = r.Records.StartId }, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Count = gr.Count(),
                        Value1 = gr.First().Records.ValueA
                    })
                    .Group(r => new ValueAEndIdGroupingKey() { EndId = r.EndId, ValueA = r.Value1 }, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().EndId,
                        Count = gr.Count(),
                        Value1 = gr.First().Value1
                    }),
                StatisticRequestType.CountEndIdsDistinctByStartIdGroupedByMaxValueA => aggregate
                    .Group(r => new EndIdStartIdGroupingKey() { EndId = r.Records.EndId, StartId = r.Records.StartId }, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Count = gr.Count(),
                        Value1 = gr.Max(g => g.Records.ValueA)
                    })
                    .Group(r => new ValueAEndIdGroupingKey() { EndId = r.EndId, ValueA = r.Value1 }, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().EndId,
                        Count = gr.Count(),
                        Value1 = gr.First().Value1
                    }),
                StatisticRequestType.CountEndIdsDistinctByStartId => aggregate
                    .Group(r => new EndIdStartIdGroupingKey() { EndId = r.Records.EndId, StartId = r.Records.StartId }, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Count = gr.Count()
                    })
                    .Group(r => r.EndId, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().EndId,
                        Count = gr.Count()
                    }),
                StatisticRequestType.CountEndIdsSeparatedByValueA => aggregate
                    .Group(r => new ValueAEndIdGroupingKey() { EndId = r.Records.EndId, ValueA = r.Records.ValueA }, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Count = gr.Count(),
                        Value1 = gr.First().Records.ValueA
                    }),
                StatisticRequestType.CountEndIds => aggregate
                    .Group(r => r.Records.EndId, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Count = gr.Count(a => a.Records.ValueA != null),
                        Value1 = gr.Count(a => a.Records.ValueA == null)
                    }),
                StatisticRequestType.SumValueA => aggregate
                    .Group(r => r.Records.EndId, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Value1 = gr.Sum(g => g.Records.ValueA ?? 0)
                    }),
                StatisticRequestType.CountByDoctor => aggregate
                    .Group(r => r.Records.DoctorId, gr => new RENRILIORecordEntityProjection()
                    {
                        Id = gr.First().Records.DoctorId,
                        Value1 = gr.Count()
                    }),
                StatisticRequestType.CountPatientsByDoctor => aggregate
                    .Group(r => new DoctorPatientGroupingKey() { DoctorId = r.Records.DoctorId, PatientId = r.Records.PatientId }, gr => new RENRILIORecordPatientsCounterGrouping()
                    {
                        DoctorId = gr.First().Records.DoctorId,
                        PatientId = gr.First().Records.PatientId,
                    })
                    .Group(r => r.DoctorId, gr => new RENRILIORecordEntityProjection()
                    {
                        Id = gr.First().DoctorId,
                        Value1 = gr.Count()
                    }),
                StatisticRequestType.CountStartIdsByDoctor => aggregate
                    .Group(r => new DoctorStartIdGroupingKey() { DoctorId = r.Records.DoctorId, StartId = r.Records.StartId }, gr => new RENRILIORecordStartIdsCounterGrouping()
                    {
                        DoctorId = gr.First().Records.DoctorId,
                        StartId = gr.First().Records.StartId,
                    })
                    .Group(r => r.DoctorId, gr => new RENRILIORecordEntityProjection()
                    {
                        Id = gr.First().DoctorId,
                        Value1 = gr.Count()
                    }),
                _ => aggregate
                    .Group(r => r.Records.EndId, gr => new RENRILIORecordEntityProjection()
                    {
                        EndId = gr.First().Records.EndId,
                        Value1 = gr.Count()
                    }),
            };
        }
        /// <summary>
        /// Filters raw records with filter.GetFullFilter() and groups the matches on the caller's
        /// key; SetCommonAggregation passes RootId or HeaderId. Every member is kept as a lite copy
        /// in Records, alongside the mean of their Level. Casting Level to double? makes the mean
        /// fractional: levels 1, 2 and 2 give about 1.67. An exact comparison against whole target
        /// levels therefore succeeds only when all members share a level or the mix happens to
        /// average out, as 1 and 3 give 2. MongoDB's $avg skips null levels and yields null when
        /// none are numeric. Each matched record lands in exactly one group, so unwinding Records
        /// yields it once.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordGrouping> FirstMatchAndGroup(this IAggregateFluent<RENRILIORecord> aggregate, FilterExtendedForLite filter, System.Linq.Expressions.Expression<Func<RENRILIORecord, RENRILIOId>> groupingKeySelector)
        {
            // The lite copy is rebuilt field by field here and in several other projections in
            // this class. A field added to RENRILIORecordLite must be mapped in each of them, or
            // it comes through with its default value.
            return aggregate
                    // self filter by other paramaters
                    .Match(filter.GetFullFilter())
                    .Group(groupingKeySelector, g => new RENRILIORecordGrouping()
                    {
                        Records = g.Select(r => new RENRILIORecordLite()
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
                            BsonValue = r.BsonValue,
                        }).ToArray(),
                        AverageLevel = g.Average(r => (double?)r.Level)
                    });
        }
        /// <summary>
        /// Removes duplicates produced when one record is reached through several groups or
        /// lookups. It groups on the record Id and keeps the first copy, so the copy kept is
        /// whichever the server meets first.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> RENRILIORecordLiteGroupingUnwindedDistinct(this IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> aggregate)
        {
            // The $group emits only Records, so any other field of the input documents is dropped.
            // $group output order is not defined, so anything that depends on order needs a later
            // sort.
            return aggregate
                .Group(r => r.Records.Id, g => new RENRILIORecordLiteGroupingUnwinded()
                {
                    Records = g.First().Records,
                });
        }
        /// <summary>
        /// Keeps or drops whole groups by testing AverageLevel for exact equality with an entry of
        /// filter.TargetLevels. With isIn true a group survives only if its average equals one of
        /// the targets; with the default false, only if it equals none. With targets {2}, a group
        /// averaging 2.0 passes isIn true and a group averaging 1.5 passes isIn false. An empty
        /// TargetLevels makes $in match nothing, so isIn true empties the stream and isIn false
        /// lets every group through.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordGrouping> CheckLevelsAverageValue(this IAggregateFluent<RENRILIORecordGrouping> aggregate, FilterExtendedForLite filter, bool isIn = false)
        {
            return isIn ? aggregate.Match(Builders<RENRILIORecordGrouping>.Filter.In(gr => gr.AverageLevel, filter.TargetLevels)) : aggregate.Match(Builders<RENRILIORecordGrouping>.Filter.Not(Builders<RENRILIORecordGrouping>.Filter.In(gr => gr.AverageLevel, filter.TargetLevels)));
        }
        /// <summary>
        /// Turns lookup-and-unwind output, where each document carries one looked-up record under
        /// Records, back into the lite shape the rest of the class works on. Grouping on the record
        /// Id keeps one document per Id, taking the first copy the server meets if an Id arrives
        /// more than once.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> ConvertUnwindResultToLite(this IAggregateFluent<RENRILIORecordLookupByRootIdUnwindProjection> aggregate)
        {
            return aggregate
                    .Group(r => r.Records.Id, g => new RENRILIORecordLiteGroupingUnwinded()
                    {
                        Records = g.Select(r => new RENRILIORecordLite()
                        {
                            Id = r.Records.Id,
                            StartId = r.Records.StartId,
                            EndId = r.Records.EndId,
                            ParentId = r.Records.ParentId,
                            HeaderId = r.Records.HeaderId,
                            ClinicId = r.Records.ClinicId,
                            DepartmentId = r.Records.DepartmentId,
                            PatientId = r.Records.PatientId,
                            DoctorId = r.Records.DoctorId,
                            Value = r.Records.Value,
                            ParsingPromt = r.Records.ParsingPromt,
                            RootId = r.Records.RootId,
                            Level = r.Records.Level,
                            Status = r.Records.Status,
                            CreationTime = r.Records.CreationTime,
                            CancellationTime = r.Records.CancellationTime,
                            ValueA = r.Records.ValueA,
                            ValueB = r.Records.ValueB,
                            ValueC = r.Records.ValueC,
                            ValueD = r.Records.ValueD,
                            BsonValue = r.Records.BsonValue,
                        }).First()
                    });
        }
        /// <summary>
        /// Builds one AND-ed filter over raw records from the target level, status and ValueA
        /// settings of filter. Each flag lets a caller leave its part out, and a part whose list is
        /// empty or whose limit is null adds nothing. With every part empty the result is
        /// Filter.Empty, which matches all documents. The two Wrapper variants below build the same
        /// conditions against the Records sub-document of other shapes, so the three should change
        /// together to keep the pipelines consistent.
        /// </summary>
        internal static FilterDefinition<RENRILIORecord> GetFinalFiltersForRecords(FilterExtendedForLite filter, bool addTargetLevels = true, bool addTargetStatuses = true, bool addValueAFiltering = true)
        {
            // Setting final filters
            var proxyRecordsFilter = Builders<RENRILIORecord>.Filter.Empty;
            // Conditions are collected in three separate slots and joined only at the end. Each
            // slot starts as Empty, and ANDing with Empty leaves a filter's meaning unchanged, so
            // a slot that receives nothing drops out.
            var levelFilter = Builders<RENRILIORecord>.Filter.Empty;
            var statusFilter = Builders<RENRILIORecord>.Filter.Empty;
            var valueAFilter = Builders<RENRILIORecord>.Filter.Empty;
            // Filtering targetLevel targetStatus
            if (addTargetStatuses && filter.TargetExcludedStatuses.Any())
            {
                // Exclusions and inclusions are both applied when both lists have entries, so a
                // status named in both lists can never match. With TargetStatuses {1, 2} and
                // TargetExcludedStatuses {2}, only status 1 passes.
                statusFilter &= Builders<RENRILIORecord>.Filter.Not(Builders<RENRILIORecord>.Filter.In(r => r.Status, filter.TargetExcludedStatuses));

            }
            if (addTargetStatuses && filter.TargetStatuses.Any())
            {
                statusFilter &= Builders<RENRILIORecord>.Filter.In(r => r.Status, filter.TargetStatuses);

            }
            if (addTargetLevels && filter.TargetLevels.Any())
            {
                // Null entries in TargetLevels stay null after the conversion, and $in with null
                // also matches documents whose Level is null or missing. TargetLevels {1, null}
                // therefore keeps level-1 records and records without a level.
                levelFilter &= Builders<RENRILIORecord>.Filter.In(r => r.Level, filter.TargetLevels.Select(t => t == null ? null : (ulong?)t.GetValueOrDefault()));
            }
            // A null ValueALowerLimitGte counts as false, so the bound is strict by default. A
            // lower limit of 10 with no flag keeps ValueA > 10; with the flag true it keeps ValueA
            // ≥ 10.
            if (addValueAFiltering && filter.ValueALowerLimit != null)
                valueAFilter &= filter.ValueALowerLimitGte == true ? Builders<RENRILIORecord>.Filter.Gte(r => r.ValueA, filter.ValueALowerLimit) : Builders<RENRILIORecord>.Filter.Gt(r => r.ValueA, filter.ValueALowerLimit);

            // The upper bound works the same way with ValueAUpperLimitLte. With both limits set
            // the two comparisons are ANDed into a range: lower 10 strict and upper 20 inclusive
            // keep 10 < ValueA ≤ 20. Limits that cross, such as lower 20 and upper 10, match
            // nothing.
            if (addValueAFiltering && filter.ValueAUpperLimit != null)
                valueAFilter &= filter.ValueAUpperLimitLte == true ? Builders<RENRILIORecord>.Filter.Lte(r => r.ValueA, filter.ValueAUpperLimit) : Builders<RENRILIORecord>.Filter.Lt(r => r.ValueA, filter.ValueAUpperLimit);

            // All three parts are ANDed, so the order of joining changes only the shape of the
            // rendered query, not which documents match.
            proxyRecordsFilter &= levelFilter;
            proxyRecordsFilter &= statusFilter;
            proxyRecordsFilter &= valueAFilter;

            return proxyRecordsFilter;
        }
        /// <summary>
        /// Same conditions as GetFinalFiltersForRecords, aimed at r.Records on the output of a
        /// self-lookup followed by an unwind, where each document holds one looked-up record.
        /// SetCommonAggregation applies it right after those unwinds, before
        /// ConvertUnwindResultToLite.
        /// </summary>
        internal static FilterDefinition<RENRILIORecordLookupByRootIdUnwindProjection> GetFinalFiltersForRecordsWrapper(FilterExtendedForLite filter, bool addTargetLevels = true, bool addTargetStatuses = true, bool addValueAFiltering = true)
        {
            // Setting final filters
            var proxyRecordsFilter = Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Empty;
            var levelFilter = Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Empty;
            var statusFilter = Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Empty;
            var valueAFilter = Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Empty;
            // Filtering targetLevel targetStatus
            if (addTargetStatuses && filter.TargetExcludedStatuses.Any())
            {
                statusFilter &= Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Not(Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.Status, filter.TargetExcludedStatuses));
            }
            if (addTargetStatuses && filter.TargetStatuses.Any())
            {
                statusFilter &= Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.Status, filter.TargetStatuses);

            }
            if (addTargetLevels && filter.TargetLevels.Any())
            {
                levelFilter &= Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.Level, filter.TargetLevels.Select(t => t == null ? null : (ulong?)t.GetValueOrDefault()));
            }
            if (addValueAFiltering && filter.ValueALowerLimit != null)
                valueAFilter &= filter.ValueALowerLimitGte == true ? Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Gte(r => r.Records.ValueA, filter.ValueALowerLimit) : Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Gt(r => r.Records.ValueA, filter.ValueALowerLimit);

            if (addValueAFiltering && filter.ValueAUpperLimit != null)
                valueAFilter &= filter.ValueAUpperLimitLte == true ? Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Lte(r => r.Records.ValueA, filter.ValueAUpperLimit) : Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Lt(r => r.Records.ValueA, filter.ValueAUpperLimit);

            proxyRecordsFilter &= levelFilter;
            proxyRecordsFilter &= statusFilter;
            proxyRecordsFilter &= valueAFilter;

            return proxyRecordsFilter;
        }
        /// <summary>
        /// Same conditions again, for RENRILIORecordLiteGroupingUnwinded documents produced by
        /// unwinding a grouping. Several SetCommonAggregation branches pass (filter, false, true,
        /// false), keeping only the status conditions, so level and ValueA conditions are not
        /// applied by that call.
        /// </summary>
        internal static FilterDefinition<RENRILIORecordLiteGroupingUnwinded> GetFinalFiltersForRecordsLiteWrapper(FilterExtendedForLite filter, bool addTargetLevels = true, bool addTargetStatuses = true, bool addValueAFiltering = true)
        {
            // Setting final filters
            var proxyRecordsFilter = Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Empty;
            var levelFilter = Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Empty;
            var statusFilter = Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Empty;
            var valueAFilter = Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Empty;
            // Filtering targetLevel targetStatus
            if (addTargetStatuses && filter.TargetExcludedStatuses.Any())
            {
                statusFilter &= Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Not(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Status, filter.TargetExcludedStatuses));
            }
            if (addTargetStatuses && filter.TargetStatuses.Any())
            {
                statusFilter &= Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Status, filter.TargetStatuses);

            }
            if (addTargetLevels && filter.TargetLevels.Any())
            {
                levelFilter &= Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Level, filter.TargetLevels.Select(t => t == null ? null : (ulong?)t.GetValueOrDefault()));
            }
            if (addValueAFiltering && filter.ValueALowerLimit != null)
                valueAFilter &= filter.ValueALowerLimitGte == true ? Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Gte(r => r.Records.ValueA, filter.ValueALowerLimit) : Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Gt(r => r.Records.ValueA, filter.ValueALowerLimit);

            if (addValueAFiltering && filter.ValueAUpperLimit != null)
                valueAFilter &= filter.ValueAUpperLimitLte == true ? Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Lte(r => r.Records.ValueA, filter.ValueAUpperLimit) : Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.Lt(r => r.Records.ValueA, filter.ValueAUpperLimit);



            proxyRecordsFilter &= levelFilter;
            proxyRecordsFilter &= statusFilter;
            proxyRecordsFilter &= valueAFilter;

            return proxyRecordsFilter;
        }
        /// <summary>
        /// Chooses the pipeline for filter.StepType and returns documents that each wrap one lite
        /// record. The branches follow three patterns. Id filters and reshapes. RootId,
        /// LookupFromHeaderId and StepFromRootId filter, collect the distinct RootId or HeaderId
        /// values and self-lookup every record sharing them from sourceCollection. The rest group
        /// matches by root or header and keep or drop whole groups by average level before
        /// unwinding. sourceCollection is read only in the lookup branches, as the $lookup target.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> SetCommonAggregation(this IAggregateFluent<RENRILIORecord> aggregate, FilterExtendedForLite filter, IMongoCollection<RENRILIORecord> sourceCollection)
        {
            // The default label shares the Id branch. Both a StepType with no case of its own and
            // the goto default in the two header branches therefore run the Id pipeline.
            switch (filter.StepType)
            {
                default:
                case FilteringStepType.Id:

                    // Id branch: both the common filter and the full final filters are applied to
                    // raw records. Grouping on Id then keeps one lite copy per record, which
                    // converts a plain match into the shape every other branch returns.
                    return aggregate
                        // filtering main collection by common filter
                        .Match(filter.GetFullFilter()).Match(GetFinalFiltersForRecords(filter))
                        .Group(r => r.Id, g => new RENRILIORecordLiteGroupingUnwinded()
                        {
                            Records = g.Select(r => new RENRILIORecordLite()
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
                                BsonValue = r.BsonValue,
                            }).First()
                        });
                // RootId branch: the common filter only chooses which trees to fetch. Each
                // distinct RootId among the matches becomes one document, and $lookup pulls every
                // record with that RootId. The final filters then judge those fetched records, so
                // a record failing GetFullFilter can still be returned when a sibling with the
                // same RootId passed it.
                case FilteringStepType.RootId:


                    // An unwind with default options emits one document per looked-up record and
                    // drops any document whose lookup array is empty.
                    return aggregate
                        // filtering main collection by common filter
                        .Match(filter.GetFullFilter())
                        .Group(r => r.RootId, g => new RENRILIORecordRootIdProjection()
                        {
                            RootIds = g.First().RootId
                        })
                        // And setting lookup from main collection, by step 1 to recursive fields
                        .Lookup<RENRILIORecordRootIdProjection, RENRILIORecord, RENRILIORecordLookupByRootIdProjection>(foreignCollection: sourceCollection,
                            localField: pr => pr.RootIds,
                            foreignField: r => r.RootId,
                            @as: r => r.Records)
                        // then unwinding it
                        .Unwind(r => r.Records, new AggregateUnwindOptions<RENRILIORecordLookupByRootIdUnwindProjection>()
                        {

                        })
                        // Filtering the root collection
                        .Match(GetFinalFiltersForRecordsWrapper(filter))
                        .ConvertUnwindResultToLite();
                // RootToEnd: matched records are grouped per root, and roots whose average level
                // equals a target level are dropped entirely. The survivors are unwound and judged
                // by all final filters. No distinct step follows because each record sits in
                // exactly one root group.
                case FilteringStepType.RootToEnd:
                    // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                    return aggregate
                        .FirstMatchAndGroup(filter, r => r.RootId)
                        .CheckLevelsAverageValue(filter)
                        .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                        .Match(GetFinalFiltersForRecordsLiteWrapper(filter));
                // HeaderToHeaderByDifferentConditions: with no AdditionalEndIds it runs the Id
                // branch. Otherwise headers whose average level equals a target are dropped. From
                // the remaining headers, only records whose EndId is in AdditionalEndIds and whose
                // status passes are kept; levels and ValueA are not checked again.
                case FilteringStepType.HeaderToHeaderByDifferentConditions:
                    {
                        // Each AdditionalEndIds entry is wrapped as a RENRILIOId before the $in,
                        // so the listed values are compared in the same type as Records.EndId.
                        if (filter.AdditionalEndIds.Any())
                        {
                            // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                            return aggregate
                                .FirstMatchAndGroup(filter, r => r.HeaderId)
                                .CheckLevelsAverageValue(filter)
                                .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                                .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.EndId, filter.AdditionalEndIds.Select(c => new RENRILIOId(c))))
                                .Match(GetFinalFiltersForRecordsLiteWrapper(filter, false, true, false))
                                .RENRILIORecordLiteGroupingUnwindedDistinct();
                        }
                        else
                            goto default;
                    }

                // RootToHeaderByDifferentConditions runs two rounds. In round one, records passing
                // the main filter are grouped per root, roots whose average level equals a target
                // are dropped, and only records at a target level are kept; their distinct
                // HeaderIds become lookup keys. Round two fetches every record under those headers
                // from sourceCollection and filters them. It regroups them per header, drops
                // headers whose new average equals a target, keeps records whose level is in
                // filter.Levels and whose status passes, and removes repeats.
                case FilteringStepType.RootToHeaderByDifferentConditions:
                    {
                        // mainFilter applies to raw records before the first grouping, while
                        // accompanyingFilter applies to the looked-up records of round two.
                        var mainFilter = filter.GetMainFilter(false);
                        var accompanyingFilter = filter.GetCommonFilterForUnwinded(false);
                        // Records fetched in round two must also have an EndId listed in
                        // AdditionalEndIds. This branch does not check the list for entries, and
                        // $in with an empty list matches nothing, so an empty list yields no
                        // records.
                        accompanyingFilter &= Builders<RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.EndId, filter.AdditionalEndIds.Select(d => new RENRILIOId(d)));

                        // The level match after the first unwind uses TargetLevels, while the last
                        // one uses filter.Levels, so the two rounds can be steered by different
                        // level lists.
                        return aggregate
                        // Checking header levels and then unwinding grouping
                        .Match(mainFilter)
                        .Group(r => r.RootId, g => new RENRILIORecordGrouping()
                        {
                            Records = g.Select(r => new RENRILIORecordLite()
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
                                BsonValue = r.BsonValue,
                            }).ToArray(),
                            AverageLevel = g.Average(r => (double?)r.Level)
                        })
                        .CheckLevelsAverageValue(filter)
                        .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                        // Mathing according to target level
                        .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Level, filter.TargetLevels.Select(tl => tl == null ? null : (ulong?)tl.GetValueOrDefault())))
                        // Grouping them in our records scope
                        .Group(r => r.Records.HeaderId, g => new RENRILIORecordRootIdProjection()
                        {
                            RootIds = g.First().Records.HeaderId
                        })
                        // And setting lookup from main collection, by step 1 to recursive fields
                        .Lookup<RENRILIORecordRootIdProjection, RENRILIORecord, RENRILIORecordLookupByRootIdProjection>(foreignCollection: sourceCollection,
                                localField: pr => pr.RootIds,
                                foreignField: r => r.HeaderId,
                                @as: r => r.Records)
                            // then unwinding it
                            .Unwind(r => r.Records, new AggregateUnwindOptions<RENRILIORecordLookupByRootIdUnwindProjection>()
                            {

                            })
                            // Filtering the root collection
                            .Match(accompanyingFilter)
                        // checking it's children levels and then convert the result
                        .Group(r => r.Records.HeaderId, g => new RENRILIORecordGrouping()
                        {
                            Records = g.Select(r => new RENRILIORecordLite()
                            {
                                Id = r.Records.Id,
                                StartId = r.Records.StartId,
                                EndId = r.Records.EndId,
                                ParentId = r.Records.ParentId,
                                HeaderId = r.Records.HeaderId,
                                ClinicId = r.Records.ClinicId,
                                DepartmentId = r.Records.DepartmentId,
                                PatientId = r.Records.PatientId,
                                DoctorId = r.Records.DoctorId,
                                Value = r.Records.Value,
                                ParsingPromt = r.Records.ParsingPromt,
                                RootId = r.Records.RootId,
                                Level = r.Records.Level,
                                Status = r.Records.Status,
                                CreationTime = r.Records.CreationTime,
                                CancellationTime = r.Records.CancellationTime,
                                ValueA = r.Records.ValueA,
                                ValueB = r.Records.ValueB,
                                ValueC = r.Records.ValueC,
                                ValueD = r.Records.ValueD,
                                BsonValue = r.Records.BsonValue,
                            }).ToArray(),
                            AverageLevel = g.Average(r => (double?)r.Records.Level)
                        })
                        .CheckLevelsAverageValue(filter)
                        .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                        .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Level, filter.Levels))
                        .Match(GetFinalFiltersForRecordsLiteWrapper(filter, false, true, false))
                        .RENRILIORecordLiteGroupingUnwindedDistinct();
                    }
                // HeaderId behaves like HeaderToHeaderByDifferentConditions, including the fall
                // back to the Id branch when AdditionalEndIds is empty. The difference is its
                // inline $in, which keeps headers whose average level equals a target instead of
                // dropping them. With TargetLevels {2}, a header whose records have levels 2 and 2
                // passes, while one with 1 and 2 (average 1.5) is dropped.
                case FilteringStepType.HeaderId:
                    {
                        if (filter.AdditionalEndIds.Any())
                        {
                            // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                            return aggregate
                                .FirstMatchAndGroup(filter, r => r.HeaderId)
                                .Match(Builders<RENRILIORecordGrouping>.Filter.In(gr => gr.AverageLevel, filter.TargetLevels))
                                .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                                .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.EndId, filter.AdditionalEndIds.Select(p => new RENRILIOId(p))))
                                .Match(GetFinalFiltersForRecordsLiteWrapper(filter, false, true, false))
                                .RENRILIORecordLiteGroupingUnwindedDistinct();
                        }
                        else
                            goto default;
                    }

                // RootToHeader keeps roots whose average level equals a target (isIn true), then
                // returns their records whose EndId is in AdditionalEndIds and whose status
                // passes. Unlike the header branches it has no fallback, so an empty
                // AdditionalEndIds gives an empty result.
                case FilteringStepType.RootToHeader:
                    {
                        return aggregate
                                // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                                .FirstMatchAndGroup(filter, r => r.RootId)
                                // Checking header levels and then unwinding grouping
                                .CheckLevelsAverageValue(filter, isIn: true)
                                .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                                .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.EndId, filter.AdditionalEndIds.Select(t => new RENRILIOId(t))))
                                .Match(GetFinalFiltersForRecordsLiteWrapper(filter, false, true, false))
                                .RENRILIORecordLiteGroupingUnwindedDistinct();
                    }
                // Two-level check: roots whose average equals a target are dropped, then the
                // surviving records are regrouped per header, and only headers whose average does
                // equal a target are kept. With targets {2}, a root averaging 1.5 survives. Within
                // it, a header whose records are all level 2 is kept, and so is one mixing 1 and
                // 3, because it also averages 2. The regroup reuses the lite records as they are,
                // so no field copy is needed.
                case FilteringStepType.RootToHeaderSingleLevelChildren:
                    {
                        return aggregate
                                // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                                .FirstMatchAndGroup(filter, r => r.RootId)
                                // Checking header levels and then unwinding grouping
                                .CheckLevelsAverageValue(filter)
                                .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                                // and group back by header to check avg level of children
                                .Group(r => r.Records.HeaderId, g => new RENRILIORecordGrouping()
                                {
                                    Records = g.Select(gr => gr.Records).ToArray(),
                                    AverageLevel = g.Average(gr => (double?)gr.Records.Level)
                                })
                                .Match(Builders<RENRILIORecordGrouping>.Filter.In(gr => gr.AverageLevel, filter.TargetLevels))
                                .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                                .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.EndId, filter.AdditionalEndIds.Select(x => new RENRILIOId(x))))
                                .Match(GetFinalFiltersForRecordsLiteWrapper(filter, false, true, false))
                                .RENRILIORecordLiteGroupingUnwindedDistinct();
                    }
                // Same first two groupings as RootToHeaderSingleLevelChildren, except that headers
                // whose average equals a target are dropped. The survivors' records are kept only
                // at a target level and only if they pass all final filters, which repeat that
                // level condition. There is no EndId restriction in this branch.
                case FilteringStepType.RootToEndWithCheckingChildren:
                    {
                        // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                        return aggregate
                            .FirstMatchAndGroup(filter, r => r.RootId)
                            // Checking header levels and then unwinding grouping
                            .CheckLevelsAverageValue(filter)
                            .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                            // and group back by header to check avg level of children
                            .Group(r => r.Records.HeaderId, g => new RENRILIORecordGrouping()
                            {
                                Records = g.Select(gr => gr.Records).ToArray(),
                                AverageLevel = g.Average(gr => (double?)gr.Records.Level)
                            })
                            .Match(Builders<RENRILIORecordGrouping>.Filter.Not(Builders<RENRILIORecordGrouping>.Filter.In(gr => gr.AverageLevel, filter.TargetLevels)))
                            .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                            .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Level, filter.TargetLevels.Select(l => l == null ? null : (ulong?)l.GetValueOrDefault())))
                            .Match(GetFinalFiltersForRecordsLiteWrapper(filter))
                            .RENRILIORecordLiteGroupingUnwindedDistinct();
                    }
                // Groups matched records per header rather than per root and drops headers whose
                // average equals a target. Their records are kept when they sit at a target level
                // and pass all final filters.
                case FilteringStepType.HeaderToEndWithCheckingChildren:
                    {
                        return aggregate
                            // Because of iteration, we need to do mongoList.FirstMatchAndGroup() just in root
                            .FirstMatchAndGroup(filter, r => r.HeaderId)
                            // Checking header levels and then unwinding grouping
                            .CheckLevelsAverageValue(filter)
                            .Unwind<RENRILIORecordGrouping, RENRILIORecordLiteGroupingUnwinded>(g => g.Records)
                            .Match(Builders<RENRILIORecordLiteGroupingUnwinded>.Filter.In(r => r.Records.Level, filter.TargetLevels.Select(l => l == null ? null : (ulong?)l.GetValueOrDefault())))
                            .Match(GetFinalFiltersForRecordsLiteWrapper(filter))
                            .RENRILIORecordLiteGroupingUnwindedDistinct();
                    }
                // Same as the RootId branch, with HeaderId as both the collected key and the
                // lookup's foreign field. Every record sharing a HeaderId with some match is
                // fetched and then judged by the final filters alone.
                case FilteringStepType.LookupFromHeaderId:
                    return aggregate
                        // filtering main collection by common filter
                        .Match(filter.GetFullFilter())
                        .Group(r => r.HeaderId, g => new RENRILIORecordRootIdProjection()
                        {
                            RootIds = g.First().HeaderId
                        })
                        // And setting lookup from main collection, by step 1 to recursive fields
                        .Lookup<RENRILIORecordRootIdProjection, RENRILIORecord, RENRILIORecordLookupByRootIdProjection>(foreignCollection: sourceCollection,
                            localField: pr => pr.RootIds,
                            foreignField: r => r.HeaderId,
                            @as: r => r.Records)
                        // then unwinding it
                        .Unwind(r => r.Records, new AggregateUnwindOptions<RENRILIORecordLookupByRootIdUnwindProjection>()
                        {

                        })
                        .Match(GetFinalFiltersForRecordsWrapper(filter))
                        // and supressing it into RENRILIORecordLiteGroupingUnwinded
                        .ConvertUnwindResultToLite();
                // Like the RootId branch, but each root is first scored by the average level of
                // its matching records, and roots whose average equals a target are skipped before
                // the lookup. The average counts only the records that passed GetFullFilter, not
                // the whole fetched tree.
                case FilteringStepType.StepFromRootId:
                    return aggregate
                        // filtering main collection by common filter
                        .Match(filter.GetFullFilter())
                        .Group(r => r.RootId, g => new RENRILIORecordRootIdProjection()
                        {
                            RootIds = g.First().RootId,
                            AverageLevel = g.Average(r => (double?)r.Level)
                        })
                        .Match(Builders<RENRILIORecordRootIdProjection>.Filter.Not(Builders<RENRILIORecordRootIdProjection>.Filter.In(gr => gr.AverageLevel, filter.TargetLevels)))
                        // And setting lookup from main collection, by step 1 to recursive fields
                        .Lookup<RENRILIORecordRootIdProjection, RENRILIORecord, RENRILIORecordLookupByRootIdProjection>(foreignCollection: sourceCollection,
                            localField: pr => pr.RootIds,
                            foreignField: r => r.RootId,
                            @as: r => r.Records)
                        // then unwinding it
                        .Unwind(r => r.Records, new AggregateUnwindOptions<RENRILIORecordLookupByRootIdUnwindProjection>()
                        {

                        })
                        .Match(GetFinalFiltersForRecordsWrapper(filter))
                        // and supressing it into RENRILIORecordLiteGroupingUnwinded
                        .ConvertUnwindResultToLite();

            }
        }
        /// <summary>
        /// With LastStepType.Header the stream is replaced by the header records. Each record's
        /// HeaderId is looked up against Id in sourceCollection, and grouping on the found record's
        /// Id leaves one lite copy per header. Three records sharing HeaderId H yield the single
        /// record H, and records whose HeaderId finds nothing are dropped by the unwind. Any other
        /// value, including the default NoStep, returns the pipeline unchanged, so the method can
        /// be chained unconditionally.
        /// </summary>
        internal static IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> SetFinalStep(this IAggregateFluent<RENRILIORecordLiteGroupingUnwinded> aggregate, IMongoCollection<RENRILIORecord> sourceCollection, FilterExtendedForLite.LastStepType lastStepType = FilterExtendedForLite.LastStepType.NoStep)
        {
            switch (lastStepType)
            {
                case FilterExtendedForLite.LastStepType.Header:
                    return aggregate
                            .Lookup<RENRILIORecordLiteGroupingUnwinded, RENRILIORecord, RENRILIORecordLookupByRootIdProjection>(foreignCollection: sourceCollection,
                                localField: pr => pr.Records.HeaderId,
                                foreignField: r => r.Id,
                                @as: r => r.Records)
                            // then unwinding it
                            .Unwind(r => r.Records, new AggregateUnwindOptions<RENRILIORecordLookupByRootIdUnwindProjection>()
                            {

                            })
                            .Group(k => k.Records.Id, g => new RENRILIORecordLiteGroupingUnwinded()
                            {
                                Records = g.Select(r => new RENRILIORecordLite()
                                {
                                    Id = r.Records.Id,
                                    StartId = r.Records.StartId,
                                    EndId = r.Records.EndId,
                                    ParentId = r.Records.ParentId,
                                    HeaderId = r.Records.HeaderId,
                                    ClinicId = r.Records.ClinicId,
                                    DepartmentId = r.Records.DepartmentId,
                                    PatientId = r.Records.PatientId,
                                    DoctorId = r.Records.DoctorId,
                                    Value = r.Records.Value,
                                    ParsingPromt = r.Records.ParsingPromt,
                                    RootId = r.Records.RootId,
                                    Level = r.Records.Level,
                                    Status = r.Records.Status,
                                    CreationTime = r.Records.CreationTime,
                                    CancellationTime = r.Records.CancellationTime,
                                    ValueA = r.Records.ValueA,
                                    ValueB = r.Records.ValueB,
                                    ValueC = r.Records.ValueC,
                                    ValueD = r.Records.ValueD,
                                    BsonValue = r.Records.BsonValue,
                                }).First()
                            });
                default:
                    return aggregate;
            }
        }
    }
}
