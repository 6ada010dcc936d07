/*
 * Exercises the Lite queries of the reader against one fixed data set that Store writes through
 * the writer: filtered rows, counts, time charts, statistics and per-doctor charts. Each test
 * stores its own two trees under fresh patient and doctor numbers. F limits every filter to those
 * two patients, so data left by other tests in the shared database cannot change the expected
 * rows. Expected rows are written as indices into the stored array, and Rows rebuilds them from
 * the returned ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Services.Repositories.Enums;
using Xunit;
using static RENRILIO.CoreLib.Data.RENRILIORecord;

namespace RENRILIO.CoreLib.Tests
{
    [Collection("mongo")]
    public class LiteTests
    {
        private readonly MongoFixture _mongo;

        public LiteTests(MongoFixture mongo)
        {
            _mongo = mongo;
        }

        /// <summary>
        /// Positional: the stored records in CreationTime order, the two patients, then the two
        /// doctors.
        /// </summary>
        private sealed record Data(RENRILIORecord[] R, ulong P, ulong Q, ulong D1, ulong D2);

        /// <summary>
        /// Two trees, R[0..4] of patient P and R[5..7] of patient Q, in CreationTime order:
        /// 0 root 1300 L0 | 1 1301 L1 A=2 | 2 sub-header 1302 L1 | 3 1301 L2 A=4 doctor D2 | 4 1303 L2 Phantom StartId 900
        /// 5 root 1310 L0 doctor D2 | 6 1301 L1 A=2 | 7 1312 L1. Records 3 and 4 sit under header 2; all others under their root.
        /// </summary>
        private async Task<Data> Store()
        {
            var p = MongoFixture.NewPatient();
            var q = MongoFixture.NewPatient();
            // Unused numbers as doctors, so the doctors' statistic sees only this data.
            var d1 = MongoFixture.NewPatient();
            var d2 = MongoFixture.NewPatient();
            // Tree puts all four children at Level 1 under header 0. The lines below make record 2
            // a header of its own and move records 3 and 4 under it at Level 2.
            var a = MongoFixture.Tree(p, 1300, 1301, 1302, 1301, 1303);
            a[2].HeaderId = a[2].Id;
            foreach (var r in a.Skip(3))
            {
                r.ParentId = a[2].Id;
                r.HeaderId = a[2].Id;
                r.Level = 2;
            }
            var b = MongoFixture.Tree(q, 1310, 1301, 1312);
            var all = a.Concat(b).ToArray();
            // Fixed UTC times. 3 March 2025 is a Monday, which the week chart relies on.
            static DateTime T(int month, int day, int hour, int minute = 0) => new DateTime(2025, month, day, hour, minute, 0, DateTimeKind.Utc);
            // One time per record index. All fall in March except record 7, so the month chart
            // splits 7 to 1.
            var times = new[] { T(3, 3, 8, 10), T(3, 3, 8, 40), T(3, 3, 9, 5), T(3, 6, 10), T(3, 9, 11), T(3, 20, 12), T(3, 24, 13), T(4, 2, 14) };
            for (var i = 0; i < all.Length; i++)
            {
                all[i].CreationTime = times[i];
                // Records 3 and 5 go to D2 and the other six to D1, overwriting the doctor 7 that
                // Tree set.
                all[i].DoctorId = i is 3 or 5 ? d2 : d1;
            }
            all[1].ValueA = 2;
            all[3].ValueA = 4;
            all[6].ValueA = 2;
            all[4].StartId = 900;
            all[4].Status = RENRILIODataStatus.Phantom;
            await _mongo.Writer.AddRecordsTree(a);
            await _mongo.Writer.AddRecordsTree(b);
            return new Data(all, p, q, d1, d2);
        }

        /// <summary>
        /// Every filter covers only the two stored patients, with ends as AdditionalEndIds and
        /// levels as TargetLevels. With both empty, the Id step returns all eight records, as the
        /// paging and count checks show.
        /// </summary>
        private static FilterExtendedForLite F(Data d, FilteringStepType step, ulong[] ends, params double?[] levels) =>
            new FilterExtendedForLite { PatientIds = { d.P, d.Q }, StepType = step, AdditionalEndIds = ends.ToHashSet(), TargetLevels = levels.ToList() };

        // The rows as indices into the stored data, in the order returned.
        private static int[] Rows(Data d, IEnumerable<RENRILIORecordLite> rows) => rows.Select(r => Array.FindIndex(d.R, x => x.Id == r.Id)).ToArray();

        [Fact]
        public async Task GetRecordsByFilterLite_WalksEveryStepType()
        {
            var d = await Store();
            var byLevels = F(d, FilteringStepType.RootToHeaderByDifferentConditions, new ulong[] { 1301 }, 1);
            byLevels.Levels.Add(2);
            // Record 4, the only 1303, is Phantom; the expected rows 2 and 3 are the Common
            // records under its header 2.
            var common = F(d, FilteringStepType.LookupFromHeaderId, new ulong[] { 1303 });
            common.TargetStatuses.Add(RENRILIODataStatus.Common);
            // Traced for Id: 1301 at target Level 1 matches records 1 and 6, while record 3 is
            // 1301 at Level 2 and is left out. RootId widens this to every Level 1 record of roots
            // P and Q: 1, 2, 6 and 7.
            var cases = new List<(FilterExtendedForLite Filter, int[] Rows)>
            {
                (F(d, FilteringStepType.Id, new ulong[] { 1301 }, 1), new[] { 1, 6 }),
                // Every record of the roots reached, at a target level.
                (F(d, FilteringStepType.RootId, new ulong[] { 1301 }, 1), new[] { 1, 2, 6, 7 }),
                // Root Q averages 1 and is dropped; root P (1.5) keeps its Level 1 record.
                (F(d, FilteringStepType.RootToEnd, new ulong[] { 1301 }, 1), new[] { 1 }),
                // Header 0 averages 1 and is dropped; header 2 (5/3) keeps record 2.
                (F(d, FilteringStepType.RootToEndWithCheckingChildren, new ulong[] { 1301, 1302, 1303 }, 1), new[] { 2 }),
                // Root P averages 1 here, yet its headers (0 and 1.5) are kept.
                (F(d, FilteringStepType.HeaderToEndWithCheckingChildren, new ulong[] { 1300, 1302, 1303 }, 1, 2), new[] { 2, 4 }),
                (F(d, FilteringStepType.HeaderToHeaderByDifferentConditions, new ulong[] { 1301 }, 1), new[] { 3 }),
                // Levels applies only to the records fetched by header.
                (byLevels, new[] { 3 }),
                (F(d, FilteringStepType.RootToHeader, new ulong[] { 1301 }, 1), new[] { 6 }),
                (F(d, FilteringStepType.RootToHeaderSingleLevelChildren, new ulong[] { 1301 }, 2), new[] { 3 }),
                // Header 2 averages 1.5 and is dropped.
                (F(d, FilteringStepType.HeaderId, new ulong[] { 1301, 1302 }, 1), new[] { 1, 6 }),
                (common, new[] { 2, 3 }),
                (F(d, FilteringStepType.StepFromRootId, new ulong[] { 1301 }, 1), new[] { 1, 2 }),
                // An unlisted step, and the header steps without AdditionalEndIds, fall back to Id.
                (F(d, FilteringStepType.Additional, new ulong[] { 1301 }, 1), new[] { 1, 6 }),
                (F(d, FilteringStepType.HeaderId, new ulong[0], 1), new[] { 1, 2, 6, 7 }),
                (F(d, FilteringStepType.HeaderToHeaderByDifferentConditions, new ulong[0], 1), new[] { 1, 2, 6, 7 }),
            };
            // Each FilteringStepType must appear in at least one case, so a new enum member fails
            // here until a case is added for it.
            Assert.Equal(Enum.GetValues<FilteringStepType>().Length, cases.Select(c => c.Filter.StepType).Distinct().Count());
            foreach (var (filter, rows) in cases)
            {
                var found = await _mongo.Reader.GetRecordsByFilterLite(filter);
                // Both sides carry the step name, so a mismatch reports which step failed together
                // with its rows.
                Assert.Equal($"{filter.StepType}: {string.Join(",", rows)}", $"{filter.StepType}: {string.Join(",", Rows(d, found))}");
                Assert.All(found, r => Assert.Equal(RENRILIORecordAdditionalStatus.Target, r.AdditionalStatus));
            }

            // LastStep Header gives each header once.
            var headers = F(d, FilteringStepType.Id, new ulong[] { 1301 });
            // Traced: the 1301 records 1, 3 and 6 sit under headers 0, 2 and 5. No target level is
            // given here, so record 3 at Level 2 also counts.
            headers.LastStep = FilterExtendedForLite.LastStepType.Header;
            Assert.Equal(new[] { 0, 2, 5 }, Rows(d, await _mongo.Reader.GetRecordsByFilterLite(headers)));

            var page = F(d, FilteringStepType.Id, new ulong[0]);
            // Traced: all eight records newest first are 7, 6, 5, 4 and so on; Skip 1 drops 7 and
            // Limit 3 keeps 6, 5 and 4.
            page.Desc = true;
            page.Skip = 1;
            page.Limit = 3;
            Assert.Equal(new[] { 6, 5, 4 }, Rows(d, await _mongo.Reader.GetRecordsByFilterLite(page)));

            // Assistant rows come from the Target rows' roots only, after them.
            var assisted = F(d, FilteringStepType.Id, new ulong[] { 1303 });
            // The assistant filter needs only AdditionalEndIds. The 1301 record 6 is left out
            // because it belongs to Q's tree, not to the root of Target record 4.
            assisted.FilterForAdditionalRequest = new FilterExtendedForLite { AdditionalEndIds = { 1301 } };
            var withAssistants = await _mongo.Reader.GetRecordsByFilterLite(assisted);
            Assert.Equal(4, Rows(d, withAssistants)[0]);
            Assert.Equal(new[] { 1, 3 }, Rows(d, withAssistants.Skip(1)).OrderBy(i => i));
            Assert.Equal(new[] { RENRILIORecordAdditionalStatus.Target, RENRILIORecordAdditionalStatus.Assistant, RENRILIORecordAdditionalStatus.Assistant }, withAssistants.Select(r => r.AdditionalStatus));
        }

        [Fact]
        public async Task CountRecordsByFilterLite_CountsTheRowsBeforePaging()
        {
            var d = await Store();
            var all = F(d, FilteringStepType.Id, new ulong[0]);
            all.Limit = 2;
            // The count ignores Limit 2 and counts all eight stored records.
            Assert.Equal(8, await _mongo.Reader.CountRecordsByFilterLite(all));
            Assert.Equal(4, await _mongo.Reader.CountRecordsByFilterLite(F(d, FilteringStepType.RootId, new ulong[] { 1301 }, 1)));
            var headers = F(d, FilteringStepType.Id, new ulong[] { 1301 });
            headers.LastStep = FilterExtendedForLite.LastStepType.Header;
            // Headers 0, 2 and 5, as in the LastStep Header case of the previous test.
            Assert.Equal(3, await _mongo.Reader.CountRecordsByFilterLite(headers));
            Assert.Equal(0, await _mongo.Reader.CountRecordsByFilterLite(new FilterExtendedForLite { PatientIds = { MongoFixture.NewPatient() } }));
        }

        [Fact]
        public async Task GetChartByFilterLite_CountsPerHourDayWeekAndMonth()
        {
            var d = await Store();
            async Task<string> Chart(TimeIntegrationRectangleWidth width)
            {
                var chart = await _mongo.Reader.GetChartByFilterLite(F(d, FilteringStepType.Id, new ulong[0]), width);
                return string.Join(" ", chart.Points.Select(p => $"{p.Time:MM-dd HH}={p.Value}"));
            }

            // Hour buckets: records 0 and 1, at 8:10 and 8:40 on 3 March, share the 08 bucket.
            Assert.Equal("03-03 08=2 03-03 09=1 03-06 10=1 03-09 11=1 03-20 12=1 03-24 13=1 04-02 14=1", await Chart(TimeIntegrationRectangleWidth.Hour));
            Assert.Equal("03-03 00=3 03-06 00=1 03-09 00=1 03-20 00=1 03-24 00=1 04-02 00=1", await Chart(TimeIntegrationRectangleWidth.Day));
            // Mon 3rd to Sun 9th merge; Thu 20th and Wed 2nd lie over 7 days on and open weeks from their Mondays.
            Assert.Equal("03-03 00=5 03-17 00=1 03-24 00=1 03-31 00=1", await Chart(TimeIntegrationRectangleWidth.Week));
            // Month buckets start on the 1st: records 0 to 6 fall in March and record 7 in April.
            Assert.Equal("03-01 00=7 04-01 00=1", await Chart(TimeIntegrationRectangleWidth.Month));
        }

        [Fact]
        public async Task GetStatisticByFilterLite_AnswersEveryRequestType()
        {
            var d = await Store();
            // Records 1, 3, 6 (1301, ValueA 2, 4, 2; StartIds P, P, Q) and 4 (1303, no ValueA, StartId 900).
            var filter = F(d, FilteringStepType.Id, new ulong[] { 1301, 1303 });
            // Each row reads Entity.Value:Count/Value. Traced: SumValueA for 1301 is 2 + 4 + 2 =
            // 8. The distinct-by-StartId rows keep P's larger ValueA, 4, and Q's 2. D1 has records
            // 1, 4 and 6, which span patients P and Q and StartIds P, 900 and Q; D2 has only
            // record 3.
            var expected = new Dictionary<StatisticRequestType, string[]>
            {
                [StatisticRequestType.CountEndIdsGroupedByMaxValueA] = new[] { "1301:2/2", "1301:1/4", "1303:1/0" },
                [StatisticRequestType.CountEndIdsDistinctByStartIdGroupedByMaxValueA] = new[] { "1301:1/2", "1301:1/4", "1303:1/0" },
                [StatisticRequestType.CountEndIdsDistinctByStartId] = new[] { "1301:2/0", "1303:1/0" },
                [StatisticRequestType.CountEndIds] = new[] { "1301:3/0", "1303:0/1" },
                [StatisticRequestType.CountEndIdsSeparatedByValueA] = new[] { "1301:2/2", "1301:1/4", "1303:1/0" },
                [StatisticRequestType.SumValueA] = new[] { "1301:0/8", "1303:0/0" },
                [StatisticRequestType.CountByDoctor] = new[] { $"{d.D1}:0/3", $"{d.D2}:0/1" },
                [StatisticRequestType.CountPatientsByDoctor] = new[] { $"{d.D1}:0/2", $"{d.D2}:0/1" },
                [StatisticRequestType.CountStartIdsByDoctor] = new[] { $"{d.D1}:0/3", $"{d.D2}:0/1" },
            };
            // Dictionary keys are distinct, so equal counts mean every StatisticRequestType has an
            // expected entry.
            Assert.Equal(Enum.GetValues<StatisticRequestType>().Length, expected.Count);
            foreach (var (type, rows) in expected)
            {
                var result = await _mongo.Reader.GetStatisticByFilterLite(filter, type);
                var found = result.Result.Select(e => $"{e.Entity.Value}:{e.Count}/{e.Value}");
                // Both sides are prefixed with the type and sorted, so row order does not matter
                // and a failure names the type.
                Assert.Equal(rows.Select(r => $"{type} {r}").OrderBy(r => r), found.Select(r => $"{type} {r}").OrderBy(r => r));
            }
        }

        [Fact]
        public async Task GetDoctorsStatistic_CountsPerDoctorAndHour_AndRejectsBadRequests()
        {
            var d = await Store();
            var start = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            var end = new DateTime(2025, 3, 21, 0, 0, 0, DateTimeKind.Utc);
            var doctors = new[] { d.D1, d.D2 };
            var entities = new RENRILIOId[] { 1300, 1301, 1303 };

            // Record 5 has another entity and record 6 falls after the period.
            var charts = (await _mongo.Reader.GetDoctorsStatistic(doctors, entities, start, end)).OrderBy(c => c.DoctorId).ToList();
            Assert.Equal(doctors, charts.Select(c => c.DoctorId));
            // The expected times have Kind Unspecified. DateTime equality compares ticks only, so
            // they still match the UTC hours.
            Assert.Equal(new[] { (new DateTime(2025, 3, 3, 8, 0, 0), 2.0), (new DateTime(2025, 3, 9, 11, 0, 0), 1.0) }, charts[0].Points.Select(p => (p.Time, p.Value)));
            Assert.Equal(new[] { (new DateTime(2025, 3, 6, 10, 0, 0), 1.0) }, charts[1].Points.Select(p => (p.Time, p.Value)));

            // An empty doctor list, an empty entity list and an empty period with start equal to
            // end are each rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => _mongo.Reader.GetDoctorsStatistic(Array.Empty<ulong>(), entities, start, end));
            await Assert.ThrowsAsync<ArgumentException>(() => _mongo.Reader.GetDoctorsStatistic(doctors, Array.Empty<RENRILIOId>(), start, end));
            await Assert.ThrowsAsync<ArgumentException>(() => _mongo.Reader.GetDoctorsStatistic(doctors, entities, end, end));
        }
    }
}
