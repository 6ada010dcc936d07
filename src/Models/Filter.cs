/*
 * Holds query criteria for RENRILIO records and turns them into MongoDB filter definitions.
 * GetCommonFilter ANDs clauses over record fields. GetCommonFilterForUnwinded builds the same
 * clauses over the Records sub-document of an unwound lookup projection. GetMainFilter adds
 * StartId and EndId sets parsed from strings on top of the common filter. An empty set or null
 * date adds no clause, so a default Filter matches every record.
 */
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Utils;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRILIO.CoreLib.Models
{
    public class Filter
    {
        public FilteringStepType StepType { get; set; }
        /// <summary>
        /// Nullable element types allow a null id, which MongoDB's $in matches against records
        /// whose field is null or missing.
        /// </summary>
        public HashSet<ulong?> DepatmentsIds { get; set; } = new HashSet<ulong?>();
        public HashSet<ulong?> ClinicIds { get; set; } = new HashSet<ulong?>();
        public HashSet<ulong?> DoctorIds { get; set; } = new HashSet<ulong?>();
        public HashSet<ulong> PatientIds { get; set; } = new HashSet<ulong>();
        public bool Desc { get; set; }
        /// <summary>
        /// From and To are inclusive bounds on CreationTime, and either may be null for an open
        /// end.
        /// </summary>
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public HashSet<string> StartIds { get; set; } = new HashSet<string>();
        public HashSet<string> EndIds { get; set; } = new HashSet<string>();
        public HashSet<RENRILIODataStatus> Statuses { get; set; } = new HashSet<RENRILIODataStatus>();
        /// <summary>
        /// Headers are matched as RENRILIOId values, unlike StartIds and EndIds, which arrive as strings
        /// and are parsed later.
        /// </summary>
        public HashSet<RENRILIOId> HeadersIds { get; set; } = new HashSet<RENRILIOId>();

        /// <summary>
        /// Applied as a negated In together with Statuses. For example, Statuses {A} with
        /// ExcludedStatuses {A} yields a filter no record satisfies.
        /// </summary>
        public HashSet<RENRILIODataStatus> ExcludedStatuses { get; set; } = new HashSet<RENRILIODataStatus>();

        public HashSet<ulong?> Levels { get; set; } = new HashSet<ulong?>();


        /// <summary>
        /// Skip and Limit are carried for paging but are not read by the filter builders in this
        /// class.
        /// </summary>
        public int Skip { get; set; }
        public int Limit { get; set; } = 500;

        #region Internal

        /// <summary>
        /// Mirrors GetCommonFilter clause for clause but reaches fields through r.Records, so it
        /// fits documents after an unwind, where each carries one related record. Passing
        /// includeLevels false drops only the Levels clause.
        /// </summary>
        internal FilterDefinition<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection> GetCommonFilterForUnwinded(bool includeLevels = true)
        {
            // Empty matches every document, and each clause below is ANDed on with the & operator,
            // so clause order does not change the result.
            var subFilter = Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Empty;

            //Начало субдокумента
            subFilter = From.HasValue ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Gte(r => r.Records.CreationTime, From.Value) : subFilter;

            subFilter = To.HasValue ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.Lte(r => r.Records.CreationTime, To.Value) : subFilter;

            subFilter = Statuses.Any() ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.Status, Statuses) : subFilter;

            subFilter = ExcludedStatuses.Any() ?
                subFilter & (!Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.Status, ExcludedStatuses)) : subFilter;

            subFilter = PatientIds.Any() ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.PatientId, PatientIds) : subFilter;
            subFilter = DoctorIds.Any() ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.DoctorId, DoctorIds) : subFilter;
            subFilter = ClinicIds.Any() ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.ClinicId, ClinicIds) : subFilter;
            subFilter = DepatmentsIds.Any() ?
                subFilter &
                Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.DepartmentId, DepatmentsIds) : subFilter;

            subFilter = HeadersIds.Any() ?
                subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.HeaderId, HeadersIds) : subFilter;

            // Levels is the only clause that can be switched off, through includeLevels.
            subFilter = includeLevels && Levels.Any() ? subFilter & Builders<RENRILIORecord.RENRILIORecordLookupByRootIdUnwindProjection>.Filter.In(r => r.Records.Level, Levels) : subFilter;
            //Конец субдокумента
            return subFilter;
        }


        /// <summary>
        /// Same criteria as GetCommonFilterForUnwinded, but applied directly to top-level
        /// RENRILIORecord fields.
        /// </summary>
        internal FilterDefinition<RENRILIORecord> GetCommonFilter(bool includeLevels = true)
        {
            //Начало субдокумента
            var subFilter = Builders<RENRILIORecord>.Filter.Empty;
            subFilter = From.HasValue ? subFilter &
                Builders<RENRILIORecord>.Filter.Gte(r => r.CreationTime, From.Value) : subFilter;

            subFilter = To.HasValue ?
                subFilter & Builders<RENRILIORecord>.Filter.Lte(r => r.CreationTime, To.Value) : subFilter;

            subFilter = Statuses.Any() ?
                subFilter & Builders<RENRILIORecord>.Filter.In(r => r.Status, Statuses) : subFilter;

            subFilter = ExcludedStatuses.Any() ?
                subFilter & (!Builders<RENRILIORecord>.Filter.In(r => r.Status, ExcludedStatuses)) : subFilter;

            subFilter = PatientIds.Any() ?
                subFilter & Builders<RENRILIORecord>.Filter.In(r => r.PatientId, PatientIds) : subFilter;
            subFilter = DoctorIds.Any() ?
                subFilter & Builders<RENRILIORecord>.Filter.In(r => r.DoctorId, DoctorIds) : subFilter;
            subFilter = ClinicIds.Any() ?
                subFilter & Builders<RENRILIORecord>.Filter.In(r => r.ClinicId, ClinicIds) : subFilter;
            subFilter = DepatmentsIds.Any() ?
                subFilter &
                Builders<RENRILIORecord>.Filter.In(r => r.DepartmentId, DepatmentsIds) : subFilter;

            subFilter = includeLevels && Levels.Any() ? subFilter & Builders<RENRILIORecord>.Filter.In(r => r.Level, Levels) : subFilter;

            subFilter = HeadersIds.Any() ?
                subFilter & Builders<RENRILIORecord>.Filter.In(r => r.HeaderId, HeadersIds) : subFilter;

            //Конец субдокумента
            return subFilter;
        }
        /// <summary>
        /// Throws ArgumentException on the first id that fails to parse, before any query runs. For
        /// example, EndIds {"bad", valid} fails even though one entry parses.
        /// </summary>
        internal FilterDefinition<RENRILIORecord> GetMainFilter(bool includeLevels = true)
        {
            var filter = GetCommonFilter(includeLevels);

            if (EndIds.Any())
            {
                // Parsed ids go into a list and then into a set, so strings that parse to equal
                // RENRILIOId values produce one entry in the In clause.
                var finalEndIds = new List<RENRILIOId>();
                foreach (var id in EndIds)
                {
                    if (!Converter.TryParseRENRILIOId(id, out RENRILIOId res))
                        throw new ArgumentException("Не удалось распарсить строку в RENRILIOId. EndId не корректного формата!!");
                    finalEndIds.Add(res);
                }
                filter = filter &
                    Builders<RENRILIORecord>.Filter.In(r => r.EndId, finalEndIds.ToHashSet());
            }

            if (StartIds.Any())
            {
                // Kept as nullable RENRILIOId to match the type of the StartId field used in the In
                // clause.
                var finalStartIds = new List<RENRILIOId?>();
                foreach (var id in StartIds)
                {
                    if (!Converter.TryParseRENRILIOId(id, out RENRILIOId res))
                        throw new ArgumentException("Не удалось распарсить строку в RENRILIOId. StartId не корректного формата!!");
                    finalStartIds.Add(res);
                }
                // The StartId and EndId clauses are ANDed, so when both sets are given a record
                // must match an entry from each.
                filter = filter &
                    Builders<RENRILIORecord>.Filter.In(r => r.StartId, finalStartIds.ToHashSet());
            }


            return filter;
        }



        #endregion
    }
}
