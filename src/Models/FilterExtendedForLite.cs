/*
 * Extends Filter with extra options for a lighter query path. GetFullFilter builds the common
 * filter, then restricts EndId to the union of the parsed EndIds strings and the numeric
 * AdditionalEndIds. StartIds are not applied by GetFullFilter, and the remaining added properties
 * are not read in this class.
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

    public class FilterExtendedForLite : Filter
    {
        //Выбирает последний шаг
        public LastStepType LastStep { get; set; } = LastStepType.NoStep;
        public enum LastStepType
        {
            //Идет дефолт
            NoStep,
            Header
        }

        public bool ValueAUpperLimitLte;
        public bool ValueALowerLimitGte;

        public double? ValueAUpperLimit { get; set; }
        public double? ValueALowerLimit { get; set; }

        public List<double?> TargetLevels { get; set; } = new List<double?>();


        //Только для последнего
        public List<RENRILIODataStatus> TargetStatuses { get; set; } = new List<RENRILIODataStatus>();
        public List<RENRILIODataStatus> TargetExcludedStatuses { get; set; } = new List<RENRILIODataStatus>();

        public HashSet<ulong> AdditionalEndIds { get; set; } = new HashSet<ulong>();

        /// <summary>
        /// Has no initializer, so it stays null unless a caller assigns another filter.
        /// </summary>
        public FilterExtendedForLite FilterForAdditionalRequest { get; set; }

        #region Internal

        internal FilterDefinition<RENRILIORecord> GetFullFilter(bool includeLevels = true)
        {
            var filter = GetCommonFilter(includeLevels);

            //Единственое, что добавится после - по Endss
            var finalEndIds = new List<RENRILIOId>();

            if (EndIds.Any())
            {
                foreach (var id in EndIds)
                {
                    if (!Converter.TryParseRENRILIOId(id, out RENRILIOId res))
                        throw new ArgumentException("Не удалось распарсить строку в RENRILIOId. EndId не корректного формата!!");
                    finalEndIds.Add(res);
                }
            }

            // Numeric ids are wrapped with new RENRILIOId and merged with the parsed ones. For
            // example, EndIds {"s"} parsing to X plus AdditionalEndIds {5} gives an In over {X,
            // RENRILIOId(5)}.
            if (AdditionalEndIds.Any())
            {
                finalEndIds.AddRange(AdditionalEndIds.Select(id => new RENRILIOId(id)));
            }


            // When both sources are empty, no EndId clause is added and the common filter is
            // returned as is.
            if (finalEndIds.Any())
                filter = filter &
                    Builders<RENRILIORecord>.Filter.In(r => r.EndId, finalEndIds.ToHashSet());


            return filter;
        }

        #endregion


    }
}
