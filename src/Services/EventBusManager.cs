/*
 * Keeps per-owner filters in a MongoDB collection. The constructor resolves the collection and
 * registers the filter class map, so that Entities is written with the RENRILIOId serializer. The
 * three async methods then delete, read or insert documents, each selected by OwnerId.
 */
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.EventBus;
using RENRILIO.CoreLib.Services.Interfaces;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENRILIO.CoreLib.Services
{
    /// <summary>
    /// Stores and reads per-owner event filters in the RENRILIOEventsFilters collection of the RENRILIO
    /// database.
    /// </summary>
    public class EventBusManager : IEventBusManager
    {
        private readonly IMongoCollection<RENRILIORecordsTreeFilter> _filtersCollection;

        public EventBusManager(MongoClient mongoClient)
        {
            _filtersCollection = mongoClient.GetDatabase(SystemConstants.MongoDatabaseName).GetCollection<RENRILIORecordsTreeFilter>(SystemConstants.FiltersCollection);
            // Class maps are process-wide and a second registration of the same type fails, so
            // building several managers must not register twice; TryRegisterClassMap also covers a
            // race between this check and the registration.
            if (!BsonClassMap.IsClassMapRegistered(typeof(RENRILIORecordsTreeFilter)))
            {
                BsonClassMap.TryRegisterClassMap<RENRILIORecordsTreeFilter>(cm =>
                {
                    cm.AutoMap();
                    // Entities is stored through the custom RENRILIOId serializer instead of the
                    // automapped default.
                    cm.GetMemberMap(c => c.Entities).SetSerializer(new RENRILIOId.SerilizerIEnumerable());
                });
            }
        }

        public async Task CancellAllFilters(ulong ownerId)
        {
            // Removes every filter whose OwnerId matches in one call; an owner with no filters is
            // not an error.
            await _filtersCollection.DeleteManyAsync(Builders<RENRILIORecordsTreeFilter>.Filter.Where(f => f.OwnerId == ownerId));
        }

        public async Task<List<RENRILIORecordsTreeFilter>> GetAllFilters(ulong ownerId)
        {
            // Yields an empty list, not null, when the owner has no filters.
            return await _filtersCollection.Find(Builders<RENRILIORecordsTreeFilter>.Filter.Where(e => e.OwnerId == ownerId)).ToListAsync();
        }

        public async Task SaveFilter(RENRILIORecordsTreeFilter renriLioRecordsTreeFilter)
        {
            // Adds a new document and leaves any filters already stored for the owner in place.
            await _filtersCollection.InsertOneAsync(renriLioRecordsTreeFilter);
        }
    }
}
