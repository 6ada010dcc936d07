/*
 * These tests write through the fixture's RENRILIOWriter and check the outcome through its reader
 * against the shared MongoDB. Each test builds record trees with MongoFixture.Tree for a fresh
 * patient and treats element 0 as the header whose Id the other records refer to. The tests cover
 * plain adds, whole-tree adds, attaching records to a stored tree, replacing records, and
 * cancelling them. The failing cases also check that nothing is half-applied. A record counts as
 * in force while its CancellationTime is DateTime.MaxValue, and the active-record queries are
 * compared against that.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Enums.Promts;
using RENRILIO.CoreLib.Exceptions;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Services.Repositories;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    [Collection("mongo")]
    public class WriterTests
    {
        private readonly MongoFixture _mongo;

        public WriterTests(MongoFixture mongo)
        {
            _mongo = mongo;
        }

        [Fact]
        public async Task AddPatientsData_StoresAOneRecordProtocolTree()
        {
            var patient = MongoFixture.NewPatient();
            // The single record written must be its own header and root. Its StartId is the
            // patient, its EndId is 500, it carries the system doctor and clinic constants and the
            // Protocol type, its payload is stored as Json, and it stays in force.
            await _mongo.Writer.AddPatientsData(patient, new BsonDocument { { "weight", 71.5 } }, 500);

            var record = (await _mongo.Reader.GetPatientsData(patient, 500)).Single();
            Assert.True(record.IsHeader);
            Assert.Equal(record.Id, record.RootId);
            Assert.True(record.StartId.Value == patient);
            Assert.True(record.EndId == 500UL);
            Assert.Equal(RENRILIOConstants.SystemDoctor, record.DoctorId);
            Assert.Equal(RENRILIOConstants.SystemLPU, record.ClinicId);
            Assert.Equal(RENRILIODataType.Protocol, record.Type);
            Assert.Equal(BsonContentType.Json, record.ParsingPromt.BsonContentType);
            Assert.Equal(71.5, record.BsonValue["weight"].AsDouble);
            Assert.Equal(DateTime.MaxValue, record.CancellationTime);
        }

        [Fact]
        public async Task AddRecordsTree_StoresTheTree_AndRejectsBrokenOnesWhole()
        {
            var patient = MongoFixture.NewPatient();
            // EndId values 10, 11 and 12 mark the records. The record with EndId 11 must have the
            // header as its parent once stored.
            var tree = MongoFixture.Tree(patient, 10, 11, 12);
            await _mongo.Writer.AddRecordsTree(tree);
            var stored = (await _mongo.Reader.GetRecordsByHeaderId(tree[0].Id)).ToList();
            Assert.Equal(tree.Select(r => r.Id).OrderBy(i => i.Value), stored.Select(r => r.Id).OrderBy(i => i.Value));
            Assert.Equal(tree[0].Id, stored.Single(r => r.EndId == 11UL).ParentId);

            var other = MongoFixture.NewPatient();
            // Each broken tree belongs to the second patient, so the empty query at the end shows
            // that a rejected tree leaves none of its records stored.
            var orphan = MongoFixture.Tree(other, 10, 11);
            orphan[1].HeaderId = RENRILIOId.CreateNew();
            var broken = await Assert.ThrowsAsync<CheckException>(() => _mongo.Writer.AddRecordsTree(orphan));
            Assert.Contains("tree structure", broken.Message);

            var noEnd = MongoFixture.Tree(other, 10);
            // The added record has a header and root but no EndId, which fails the check before
            // any write.
            noEnd.Add(new RENRILIORecord { PatientId = other, HeaderId = noEnd[0].Id, RootId = noEnd[0].Id });
            var lacking = await Assert.ThrowsAsync<CheckException>(() => _mongo.Writer.AddRecordsTree(noEnd));
            Assert.Contains("has no EndId", lacking.Message);

            var doubled = MongoFixture.Tree(other, 10, 11);
            // Giving two records the same Id is also rejected as a CheckException, not as a
            // database error.
            doubled[1].Id = doubled[0].Id;
            await Assert.ThrowsAsync<CheckException>(() => _mongo.Writer.AddRecordsTree(doubled));

            Assert.Empty(await _mongo.Reader.GetPatientRecordsByPeriod(other, null, null, null, null));
        }

        [Fact]
        public async Task AttachRecords_AddsToAStoredTree_AndRejectsHeaders()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 20, 21);
            await _mongo.Writer.AddRecordsTree(tree);

            // The second record of a new tree is rewired to the stored header, root and parent, so
            // the stored tree grows from two records to three.
            var attached = MongoFixture.Tree(patient, 20, 22).Skip(1).Single();
            attached.HeaderId = tree[0].Id;
            attached.RootId = tree[0].Id;
            attached.ParentId = tree[1].Id;
            await _mongo.Writer.AttachRecords(new[] { attached });
            Assert.Equal(3, (await _mongo.Reader.GetRecordsByHeaderId(tree[0].Id)).Count());

            var header = MongoFixture.Tree(patient, 23);
            // A list holding a header is refused, and the refused header is not stored.
            var error = await Assert.ThrowsAsync<CheckException>(() => _mongo.Writer.AttachRecords(header));
            Assert.Contains("must not contains header", error.Message);
            Assert.Empty(await _mongo.Reader.GetRecordsByHeaderId(header[0].Id));
        }

        [Fact]
        public async Task ReplaceRecords_StoresReplacementsAndClosesTheReplaced()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 30, 31, 32);
            await _mongo.Writer.AddRecordsTree(tree);

            var replacement = MongoFixture.Tree(patient, 30, 33).Skip(1).Single();
            replacement.HeaderId = tree[0].Id;
            replacement.RootId = tree[0].Id;
            // The replacement is stored under the old header. The replaced record gets the given
            // status and a cancellation time below MaxValue.
            await _mongo.Writer.ReplaceRecords(new[] { replacement }, new[] { tree[1].Id }, 9, RENRILIODataStatus.Cancelled);

            var replaced = await _mongo.Reader.GetRecordById(tree[1].Id);
            Assert.Equal(RENRILIODataStatus.Cancelled, replaced.Status);
            Assert.True(replaced.CancellationTime < DateTime.MaxValue);
            Assert.True((await _mongo.Reader.GetRecordById(replacement.Id)).EndId == 33UL);

            // Without a new status only the cancellation time changes.
            await _mongo.Writer.ReplaceRecords(Array.Empty<RENRILIORecord>(), new[] { tree[2].Id }, 9, null);
            var closed = await _mongo.Reader.GetRecordById(tree[2].Id);
            Assert.Equal(RENRILIODataStatus.Common, closed.Status);
            Assert.True(closed.CancellationTime < DateTime.MaxValue);
            // After both calls only the header and the replacement remain in force: tree[1] was
            // replaced and tree[2] was closed.
            Assert.Equal(2, (await _mongo.Reader.GetPatientsActiveRecords(patient)).Count());

            // A replacement that cannot be stored leaves the replaced record in force.
            var clash = MongoFixture.Tree(patient, 30, 34).Skip(1).Single();
            // Reusing the header's Id makes the insert fail with a MongoDBException. The header it
            // was meant to replace still has MaxValue afterwards, so closing it has no effect when
            // the insert fails.
            clash.Id = tree[0].Id;
            await Assert.ThrowsAsync<MongoDBException>(() => _mongo.Writer.ReplaceRecords(new[] { clash }, new[] { tree[0].Id }, 9, RENRILIODataStatus.Cancelled));
            Assert.Equal(DateTime.MaxValue, (await _mongo.Reader.GetRecordById(tree[0].Id)).CancellationTime);
        }

        [Fact]
        public async Task ReplaceRecordsByHeaderIds_ClosesTheWholeTree()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 40, 41);
            await _mongo.Writer.AddRecordsTree(tree);
            var newTree = MongoFixture.Tree(patient, 40, 42);

            // Every record under the old header takes the given status, and the new tree becomes
            // the patient's only active records.
            await _mongo.Writer.ReplaceRecordsByHeaderIds(newTree, tree[0].Id, 9, RENRILIODataStatus.Cancelled);

            Assert.All(await _mongo.Reader.GetRecordsByHeaderId(tree[0].Id), r => Assert.Equal(RENRILIODataStatus.Cancelled, r.Status));
            var active = await _mongo.Reader.GetPatientsActiveRecords(patient);
            Assert.Equal(newTree.Select(r => r.Id).OrderBy(i => i.Value), active.Select(r => r.Id).OrderBy(i => i.Value));
        }

        [Fact]
        public async Task CancelRecords_TakesRecordsOutOfForce()
        {
            var patient = MongoFixture.NewPatient();
            var tree = MongoFixture.Tree(patient, 50, 51, 52);
            await _mongo.Writer.AddRecordsTree(tree);

            await _mongo.Writer.CancelRecords(new[] { tree[1].Id }, 9);
            // An empty id list is accepted without error and changes nothing.
            await _mongo.Writer.CancelRecords(Array.Empty<RENRILIOId>(), 9);

            var cancelled = await _mongo.Reader.GetRecordById(tree[1].Id);
            Assert.Equal(RENRILIODataStatus.Cancelled, cancelled.Status);
            Assert.True(cancelled.CancellationTime <= DateTime.UtcNow);
            var active = await _mongo.Reader.GetPatientsActiveRecords(patient);
            Assert.Equal(new[] { tree[0].Id, tree[2].Id }.OrderBy(i => i.Value), active.Select(r => r.Id).OrderBy(i => i.Value));

            // A cancellation that fails (the Tarantool backend with no box) leaves no status log.
            var client = new MongoClient(_mongo.ConnectionString);
            // The repository is given BoxFactoryErsatz and null, so the cancel throws. tree[2] was
            // never cancelled before, so any status log for it could only come from this call.
            var tarantoolWriter = new RENRILIOWriter(new RENRILIORecordsRepository(new BoxFactoryErsatz(), null, client), null);
            await Assert.ThrowsAnyAsync<Exception>(() => tarantoolWriter.CancelRecords(new[] { tree[2].Id }, 9));
            var logs = client.GetDatabase("RENRILIO").GetCollection<RENRILIORecordStatusChangeLog>("StatusLogs");
            // The log collection is read directly; a count of zero shows the status log is not
            // written when the cancel throws.
            Assert.Equal(0, await logs.CountDocumentsAsync(Builders<RENRILIORecordStatusChangeLog>.Filter.Eq(l => l.RecordId, tree[2].Id)));
        }

        [Fact]
        public async Task CancelRecordsTrees_CancelsEveryRecordOfTheTrees()
        {
            var patient = MongoFixture.NewPatient();
            var first = MongoFixture.Tree(patient, 60, 61);
            var second = MongoFixture.Tree(patient, 62, 63);
            await _mongo.Writer.AddRecordsTree(first);
            await _mongo.Writer.AddRecordsTree(second);

            // Only the first header is passed, so the second tree must stay fully active.
            await _mongo.Writer.CancelRecordsTrees(new[] { first[0].Id }, 9);

            Assert.All(await _mongo.Reader.GetRecordsByHeaderId(first[0].Id), r => Assert.True(r.CancellationTime < DateTime.MaxValue));
            var active = await _mongo.Reader.GetPatientsActiveRecords(patient);
            Assert.Equal(second.Select(r => r.Id).OrderBy(i => i.Value), active.Select(r => r.Id).OrderBy(i => i.Value));
        }
    }
}
