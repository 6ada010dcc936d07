/*
 * These tests check the container setup that AddRENRILIO performs, and the factory's other ways of
 * building a reader and writer, against the MongoDB instance held by the shared MongoFixture. The
 * first test resolves the registered services and writes one record. It then reads that record
 * back through every construction path: the fixture's reader, the container's factory, a
 * hand-built factory and the static Create helper. The second test checks that a missing
 * connection string is reported by name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using RENRILIO.CoreLib.DI;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Services.Repositories;
using SM.Measurer;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    /// <summary>
    /// The xUnit "mongo" collection shares one MongoFixture instance across its classes and keeps
    /// their tests from running in parallel, so each test writes under a fresh patient id.
    /// </summary>
    [Collection("mongo")]
    public class StartTests
    {
        private readonly MongoFixture _mongo;

        public StartTests(MongoFixture mongo)
        {
            _mongo = mongo;
        }

        [Fact]
        public async Task AddRENRILIO_RegistersAWorkingReaderAndWriter()
        {
            var provider = _mongo.Provider;
            Assert.NotNull(provider.GetRequiredService<RENRILIORecordsRepository>());
            Assert.NotNull(provider.GetRequiredService<IMeasurerProvider>());
            // The settings resolved from the container must carry the fixture's connection string,
            // or the services below would reach a different database.
            Assert.Equal(_mongo.ConnectionString, provider.GetRequiredService<RENRILIOFactory.Settings>().MongoDbConnectionString);

            var patient = MongoFixture.NewPatient();
            await _mongo.Writer.AddPatientsData(patient, new BsonDocument("text", "hello"), 300);

            // GetPatientsData with the same patient and 300 must return exactly the one record
            // just written, and its HeaderId then leads back to the same record.
            var stored = (await _mongo.Reader.GetPatientsData(patient, 300)).Single();
            var byHeader = (await _mongo.Reader.GetRecordsByHeaderId(stored.HeaderId)).Single();
            Assert.Equal(stored.Id, byHeader.Id);
            Assert.Equal("hello", byHeader.BsonValue["text"].AsString);
            Assert.Equal(patient, byHeader.PatientId);

            // The factory the container holds, and one a caller builds, give working readers too.
            var factory = provider.GetRequiredService<RENRILIOFactory>();
            Assert.Single(await factory.GetReader().GetRecordsByHeaderId(stored.HeaderId));
            // "tnt" only has to be non-empty for the Tarantool setting; this factory and the tuple
            // from Create reach the same MongoDB, so the record written earlier is visible through
            // them.
            var own = new RENRILIOFactory(new RENRILIOFactory.Settings("tnt", _mongo.ConnectionString), new SM.Measurer.Services.ErsatzMeasurerProvider(), LoggerFactory.Create(_ => { }));
            Assert.Single(await own.GetReader().GetRecordsByHeaderId(stored.HeaderId));
            await own.GetWriter().AddPatientsData(patient, new BsonDocument("text", "again"), 301);
            var (reader, writer, _) = RENRILIOFactory.Create("tnt", _mongo.ConnectionString, false);
            await writer.AddPatientsData(patient, new BsonDocument("text", "third"), 301);
            // Both writes under 301 are counted together: one went through the hand-built factory
            // and one through Create, and both land in the same store.
            Assert.Equal(2, (await reader.GetPatientsData(patient, 301)).Count());
        }

        [Fact]
        public void AddRENRILIO_NamesEachMissingConnectionString()
        {
            // Both strings are checked before anything throws, so one ApplicationException names
            // every missing string.
            var both = Assert.Throws<ApplicationException>(() => new ServiceCollection().AddRENRILIO("", null));
            Assert.Contains("Tarantool connection string is null or empty", both.Message);
            Assert.Contains("MongoDB connection string is null or empty", both.Message);

            var mongo = Assert.Throws<ApplicationException>(() => new ServiceCollection().AddRENRILIO("tnt", ""));
            // With only the MongoDB string empty, the message must not mention Tarantool, so only
            // the failing checks add text.
            Assert.DoesNotContain("Tarantool", mongo.Message);
            Assert.Contains("MongoDB connection string is null or empty", mongo.Message);
        }
    }
}
