/*
 * Covers the record reads of the reader service one query family at a time. These are single
 * records, trees by header, the generic Filter query with its narrowing, paging and ordering,
 * status logs applied on read, per-entity lookups, the patient's mask at a moment, and period
 * paging. Each test writes its own tree under a fresh patient number and builds its expectations
 * from those records, so other tests sharing the database do not disturb it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Models.Measurer;
using SM.Measurer;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    [Collection("mongo")]
    public class ReaderTests
    {
        private readonly MongoFixture _mongo;

        public ReaderTests(MongoFixture mongo)
        {
            _mongo = mongo;
        }

        /// <summary>
        /// Sorted id strings, so a comparison ignores the order a query returns records in.
        /// </summary>
        private static IEnumerable<string> Ids(IEnumerable<RENRILIORecord> records) => records.Select(r => r.Id.Value).OrderBy(v => v);

        [Fact]
        public async Task CheckPatientsEntity_AnswersPerEntityAndStatus()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 100, 101);
            // Record 101 is Phantom, while header 100 keeps Common, the status Tree leaves.
            tree[1].Status = RENRILIODataStatus.Phantom;
            await _mongo.Writer.AddRecordsTree(tree);

            // Without a status any status matches; with one, the record's status must equal it.
            Assert.True(await _mongo.Reader.CheckPatientsEntity(patient, 101));
            Assert.True(await _mongo.Reader.CheckPatientsEntity(patient, 101, RENRILIODataStatus.Phantom));
            Assert.False(await _mongo.Reader.CheckPatientsEntity(patient, 101, RENRILIODataStatus.Common));
            Assert.False(await _mongo.Reader.CheckPatientsEntity(MongoFixture.NewPatient(), 101));

            var answers = await _mongo.Reader.CheckPatientsEntities(patient, new RENRILIOId[] { 102, 100, 101 }, RENRILIODataStatus.Common);
            // Answers keep the requested order and include the absent 102 as false. 101 is false
            // only because it is Phantom.
            Assert.Equal(new[] { ("102", false), ("100", true), ("101", false) }, answers.Select(a => (a.el.Value, a.result)));
        }

        [Fact]
        public async Task GetRecordById_ReadsOneRecord()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 110, 111);
            tree[1].ValueA = 3.25;
            await _mongo.Writer.AddRecordsTree(tree);

            var record = await _mongo.Reader.GetRecordById(tree[1].Id);
            Assert.Equal(3.25, record.ValueA);
            Assert.Equal(tree[0].Id, record.HeaderId);
            // A freshly created id matches no record, and the read throws rather than returning
            // null.
            await Assert.ThrowsAnyAsync<Exception>(() => _mongo.Reader.GetRecordById(RENRILIOId.CreateNew()));
        }

        [Fact]
        public async Task GetRecordsByHeader_ReadsTreesKeyedByHeader()
        {
            var patient = MongoFixture.NewPatient();
            var first = MongoFixture.Tree(patient, 120, 121);
            var second = MongoFixture.Tree(patient, 122, 123, 124);
            await _mongo.Writer.AddRecordsTree(first);
            await _mongo.Writer.AddRecordsTree(second);

            Assert.Equal(Ids(first), Ids(await _mongo.Reader.GetRecordsByHeaderId(first[0].Id)));
            Assert.Equal(Ids(second), Ids(await _mongo.Reader.GetRecordsByHeaderExtended(second[0].Id)));
            // The measurer is optional, and passing one must not change the records read.
            var measurer = new GetRecordsByHeaderIdMeasurer(new MeasurerProvider(), "read_header");
            Assert.Equal(Ids(first), Ids(await _mongo.Reader.GetRecordsByHeaderExtended(first[0].Id, measurer)));
            Assert.Empty(await _mongo.Reader.GetRecordsByHeaderExtended(RENRILIOId.CreateNew()));

            // Several headers in one call come back as a dictionary keyed by header id, each entry
            // holding that header's whole tree.
            var byHeaders = await _mongo.Reader.GetRecordsByHeadersExtended(new HashSet<RENRILIOId> { first[0].Id, second[0].Id }, measurer);
            Assert.Equal(Ids(first), Ids(byHeaders[first[0].Id]));
            Assert.Equal(Ids(second), Ids(byHeaders[second[0].Id]));
        }

        [Fact]
        public async Task GetRecordsByFilter_NarrowsPagesAndOrders()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 130, 131, 132, 133);
            var start = tree[0].CreationTime;
            for (var i = 0; i < tree.Count; i++)
            {
                tree[i].CreationTime = start.AddMinutes(i);
                // Creation times are one minute apart, and departments alternate 0, 1, 0, 1, so
                // department 1 holds records 1 and 3.
                tree[i].DepartmentId = (ulong)(i % 2);
            }
            tree[3].Status = RENRILIODataStatus.Phantom;
            tree[3].DoctorId = 8;
            await _mongo.Writer.AddRecordsTree(tree);
            Filter For() => new Filter { PatientIds = { patient } };

            Assert.Equal(Ids(tree), Ids(await _mongo.Reader.GetRecordsByFilter(For())));
            // From minute 1 to minute 2 returns records 1 and 2, so both bounds are inclusive.
            Assert.Equal(Ids(tree.Skip(1).Take(2)), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, From = start.AddMinutes(1), To = start.AddMinutes(2) })));
            Assert.Equal(Ids(tree.Take(3)), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, ExcludedStatuses = { RENRILIODataStatus.Phantom } })));
            Assert.Equal(Ids(tree.Skip(3)), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, Statuses = { RENRILIODataStatus.Phantom } })));
            Assert.Equal(Ids(tree.Skip(3)), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, DoctorIds = { 8 } })));
            Assert.Equal(Ids(tree), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, ClinicIds = { 1 } })));
            Assert.Equal(new[] { tree[1].Id, tree[3].Id }.Select(i => i.Value).OrderBy(v => v), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, DepatmentsIds = { 1 } })));
            Assert.Equal(Ids(tree.Skip(1)), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, Levels = { 1 } })));
            // HeadersIds alone, without PatientIds, selects the whole tree.
            Assert.Equal(Ids(tree), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { HeadersIds = { tree[0].Id } })));
            // StartIds and EndIds are given as strings. Tree set every StartId to the patient
            // number, so all four records match, while EndId 132 matches only record 2.
            Assert.Equal(Ids(tree), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, StartIds = { patient.ToString() } })));
            Assert.Equal(Ids(tree.Skip(2).Take(1)), Ids(await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, EndIds = { "132" } })));

            var page = await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient }, Desc = true, Skip = 1, Limit = 2 });
            // Traced: newest first is 3, 2, 1, 0; Skip 1 and Limit 2 leave 2 and 1.
            Assert.Equal(new[] { tree[2].Id, tree[1].Id }, page.Select(r => r.Id));
            var ascending = await _mongo.Reader.GetRecordsByFilterExtended(new Filter { PatientIds = { patient }, Limit = 2 });
            // Without Desc the records come oldest first.
            Assert.Equal(new[] { tree[0].Id, tree[1].Id }, ascending.Select(r => r.Id));

            // tryGetAll with header ids reads each header whole, past the filter's limit.
            Assert.Equal(Ids(tree), Ids(await _mongo.Reader.GetRecordsByFilterExtended(new Filter { HeadersIds = { tree[0].Id }, Limit = 1 }, tryGetAll: true)));

            // Strings that do not parse as ids are refused with ArgumentException, and for
            // StartIds the message names that field.
            await Assert.ThrowsAsync<ArgumentException>(() => _mongo.Reader.GetRecordsByFilter(new Filter { EndIds = { "not an id" } }));
            var badStart = await Assert.ThrowsAsync<ArgumentException>(() => _mongo.Reader.GetRecordsByFilter(new Filter { StartIds = { "not an id" } }));
            Assert.Contains("StartId", badStart.Message);
        }

        [Fact]
        public async Task GetRecordsByFilter_AppliesTheNewestStatusLog()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 140, 141);
            await _mongo.Writer.AddRecordsTree(tree);
            // The logs go straight into the StatusLogs collection of the RENRILIO database,
            // without passing through the writer.
            var logs = new MongoClient(_mongo.ConnectionString).GetDatabase("RENRILIO").GetCollection<RENRILIORecordStatusChangeLog>("StatusLogs");
            var now = DateTime.UtcNow;
            await logs.InsertManyAsync(new[]
            {
                new RENRILIORecordStatusChangeLog(now.AddSeconds(-1), tree[1].Id, 9, RENRILIODataStatus.Phantom),
                new RENRILIORecordStatusChangeLog(now, tree[1].Id, 9, RENRILIODataStatus.Cancelled)
            });

            var records = await _mongo.Reader.GetRecordsByFilter(new Filter { PatientIds = { patient } });
            var logged = records.Single(r => r.Id == tree[1].Id);
            Assert.Equal(RENRILIODataStatus.Cancelled, logged.Status);
            // Of the two logs, the later one, Cancelled, wins and gives the record its
            // CancellationTime.
            Assert.Equal(now, logged.CancellationTime);
            // The header has no log and keeps its stored status.
            Assert.Equal(RENRILIODataStatus.Common, records.Single(r => r.Id == tree[0].Id).Status);
        }

        [Fact]
        public async Task PatientsRecordsByEntity_FilterByEntityAndStatus()
        {
            var patient = MongoFixture.NewPatient();
            // Entity 151 appears twice; the second copy is Phantom, so the status filters split
            // the two.
            var tree = MongoFixture.Tree(patient, 150, 151, 151);
            tree[2].Status = RENRILIODataStatus.Phantom;
            await _mongo.Writer.AddRecordsTree(tree);

            // Without a status both 151 records come back; with Phantom, only the second does.
            Assert.Equal(Ids(tree.Skip(1)), Ids(await _mongo.Reader.GetPatientsData(patient, 151)));
            Assert.Equal(Ids(tree.Skip(2)), Ids(await _mongo.Reader.GetPatientsData(patient, 151, RENRILIODataStatus.Phantom)));
            Assert.Equal(Ids(tree.Skip(1)), Ids(await _mongo.Reader.GetPatientsRecordsByEntity(patient, 151)));
            // Status Common leaves out the Phantom copy.
            Assert.Equal(Ids(tree.Skip(1).Take(1)), Ids(await _mongo.Reader.GetPatientsRecordsByStatusAndEntity(patient, RENRILIODataStatus.Common, 151)));
            Assert.Empty(await _mongo.Reader.GetPatientsRecordsByEntity(MongoFixture.NewPatient(), 151));
        }

        [Fact]
        public async Task PatientMask_GivesTheRecordsInForceAtAMoment()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 160, 161, 162);
            var created = DateTime.UtcNow.AddHours(-2);
            // All records are created two hours ago. Record 2 is then moved one hour later, and
            // record 1 is cancelled now.
            tree.ForEach(r => r.CreationTime = created);
            tree[2].CreationTime = created.AddHours(1);
            await _mongo.Writer.AddRecordsTree(tree);
            await _mongo.Writer.CancelRecords(new[] { tree[1].Id }, 9);

            // Traced: 30 minutes after creation, record 1 is not yet cancelled and record 2 not
            // yet created, so the mask holds records 0 and 1.
            Assert.Equal(Ids(tree.Take(2)), Ids(await _mongo.Reader.GetPatientMask(patient, created.AddMinutes(30))));
            Assert.Equal(Ids(tree.Take(1)), Ids(await _mongo.Reader.GetPatientMask(patient, created.AddMinutes(30), headerOnly: true)));
            // Before any record exists the mask is empty.
            Assert.Empty(await _mongo.Reader.GetPatientMask(patient, created.AddMinutes(-1)));

            // Now record 1 is cancelled and record 2 exists, so the active records are 0 and 2;
            // headerOnly keeps just the header.
            Assert.Equal(Ids(new[] { tree[0], tree[2] }), Ids(await _mongo.Reader.GetPatientsActiveRecords(patient)));
            Assert.Equal(Ids(tree.Take(1)), Ids(await _mongo.Reader.GetPatientsActiveRecords(patient, headerOnly: true)));
        }

        [Fact]
        public async Task GetPatientRecordsByPeriod_PagesTheRecordsCreatedInThePeriod()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 170, 171, 172, 173);
            var start = new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            // One record per day from 1 March 8:00 UTC, with the header on day 0.
            for (var i = 0; i < tree.Count; i++)
                tree[i].CreationTime = start.AddDays(i);
            await _mongo.Writer.AddRecordsTree(tree);

            // Days 1 to 2 return records 1 and 2 with both bounds included, and an open end
            // reaches record 3.
            Assert.Equal(Ids(tree.Skip(1).Take(2)), Ids(await _mongo.Reader.GetPatientRecordsByPeriod(patient, start.AddDays(1), start.AddDays(2), null, null)));
            Assert.Equal(Ids(tree.Skip(1)), Ids(await _mongo.Reader.GetPatientRecordsByPeriod(patient, start.AddDays(1), null, null, null)));
            // With no period given, the two paging numbers leave two of the four records.
            Assert.Equal(2, (await _mongo.Reader.GetPatientRecordsByPeriod(patient, null, null, 2, 1)).Count());
            // headerOnly over a span covering all four records keeps only the header.
            Assert.Equal(Ids(tree.Take(1)), Ids(await _mongo.Reader.GetPatientRecordsByPeriod(patient, start, start.AddDays(3), null, null, headerOnly: true)));
        }
    }
}
