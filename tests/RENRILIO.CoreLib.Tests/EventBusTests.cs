/*
 * Checks that EventBusManager stores records-tree filters in MongoDB by owner. Filters saved for
 * one owner come back with their entity ids intact, and a null entity list stays null. Cancelling
 * one owner's filters leaves another owner's in place. The manager is built straight from a
 * MongoClient on the shared fixture's connection string, so it reads the same database as the
 * other tests in the mongo collection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.EventBus;
using RENRILIO.CoreLib.Services;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    [Collection("mongo")]
    public class EventBusTests
    {
        private readonly MongoFixture _mongo;

        public EventBusTests(MongoFixture mongo)
        {
            _mongo = mongo;
        }

        [Fact]
        public async Task EventBusManager_SavesListsAndCancelsAnOwnersFilters()
        {
            var manager = new EventBusManager(new MongoClient(_mongo.ConnectionString));
            var owner = MongoFixture.NewPatient();
            var other = MongoFixture.NewPatient();
            var entities = new[] { new RENRILIOId(5), new RENRILIOId(Guid.NewGuid()) };
            var first = new RENRILIORecordsTreeFilter { FilterId = Guid.NewGuid(), OwnerId = owner, Entities = entities };
            await manager.SaveFilter(first);
            var empty = new RENRILIORecordsTreeFilter { FilterId = Guid.NewGuid(), OwnerId = owner, Entities = null };
            await manager.SaveFilter(empty);
            // A filter of a second owner, which neither listing nor cancelling for the first owner
            // may touch.
            await manager.SaveFilter(new RENRILIORecordsTreeFilter { FilterId = Guid.NewGuid(), OwnerId = other, Entities = new[] { new RENRILIOId(6) } });

            var filters = await manager.GetAllFilters(owner);
            Assert.Equal(2, filters.Count);
            // Array equality is ordered, so the numeric id and the Guid id must come back in the
            // order they were saved.
            Assert.Equal(entities, filters.Single(f => f.FilterId == first.FilterId).Entities.ToArray());
            Assert.Null(filters.Single(f => f.FilterId == empty.FilterId).Entities);

            await manager.CancellAllFilters(owner);
            Assert.Empty(await manager.GetAllFilters(owner));
            // A second manager on a fresh client still finds this filter, so it is kept in the
            // database and not only in the first manager.
            Assert.Equal(new RENRILIOId(6), (await new EventBusManager(new MongoClient(_mongo.ConnectionString)).GetAllFilters(other)).Single().Entities.Single());
        }
    }
}
