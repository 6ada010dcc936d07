using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using MongoStandIn;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.DI;
using RENRILIO.CoreLib.Services.Interfaces;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in on a free port and the library through AddRENRILIO(), as a
    /// caller does, with the connection strings in the environment.
    /// </summary>
    public sealed class MongoFixture : IDisposable
    {
        private static long _lastPatient = DateTime.UtcNow.Ticks % 1_000_000_000;

        public StandInServer Server { get; }
        public string ConnectionString { get; }
        public ServiceProvider Provider { get; }
        public IEMCReader Reader => Provider.GetRequiredService<IEMCReader>();
        public IEMCWriter Writer => Provider.GetRequiredService<IEMCWriter>();

        public MongoFixture()
        {
            Server = new StandInServer(0);
            ConnectionString = Server.ConnectionString;
            Environment.SetEnvironmentVariable("MONGO_DB_CNNSTR", ConnectionString);
            Environment.SetEnvironmentVariable("TARANTOOL_CNNSTR", "127.0.0.1:3301");
            Provider = new ServiceCollection().AddLogging().AddRENRILIO().BuildServiceProvider();
        }

        /// <summary>
        /// A patient id no other test uses.
        /// </summary>
        public static ulong NewPatient() => (ulong)Interlocked.Increment(ref _lastPatient);

        /// <summary>
        /// A header with one child per entity, the children at Level 1 under the header.
        /// </summary>
        public static List<RENRILIORecord> Tree(ulong patientId, ulong headerEntity, params ulong[] childEntities)
        {
            var header = new RENRILIORecord { PatientId = patientId, EndId = headerEntity, StartId = patientId, DoctorId = 7, ClinicId = 1, Level = 0 };
            header.HeaderId = header.Id;
            header.RootId = header.Id;
            var tree = new List<RENRILIORecord> { header };
            foreach (var entity in childEntities)
                tree.Add(new RENRILIORecord { PatientId = patientId, EndId = entity, StartId = patientId, ParentId = header.Id, HeaderId = header.Id, RootId = header.Id, DoctorId = 7, ClinicId = 1, Level = 1 });
            return tree;
        }

        public void Dispose()
        {
            Provider.Dispose();
            Server.Dispose();
        }
    }

    [CollectionDefinition("mongo")]
    public class MongoCollection : ICollectionFixture<MongoFixture>
    {
    }
}
