/*
 * Runs the record services end to end: builds a service provider with RENRILIO registered, stores
 * a three-record tree under a fresh patient number, reads it back by header and by filter, cancels
 * it while counting the active records before and after, then saves and lists an event filter
 * through a bus built directly on a MongoClient.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.DI;
using RENRILIO.CoreLib.EventBus;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Services;
using RENRILIO.CoreLib.Services.Interfaces;

namespace RENRILIO.Example
{
    /// <summary>
    /// A caller's side of RENRILIO.CoreLib: the connection strings come from TARANTOOL_CNNSTR and
    /// MONGO_DB_CNNSTR.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            var services = new ServiceCollection()
                .AddLogging(b => b.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning))
                .AddRENRILIO()
                .BuildServiceProvider();
            var writer = services.GetRequiredService<IEMCWriter>();
            var reader = services.GetRequiredService<IEMCReader>();

            // A protocol header with two findings under it.
            var patientId = (ulong)DateTime.UtcNow.Ticks % 1_000_000;
            // The patient number is the current tick count modulo 1,000,000, so repeated runs most
            // likely write under different patients; the header opens the tree at Level 0.
            var header = new RENRILIORecord { PatientId = patientId, EndId = 1000, StartId = patientId, DoctorId = 42, ClinicId = 1, Level = 0 };
            // The constructor makes Id, so the header can point HeaderId and RootId at itself only
            // after its initializer has run; that self-reference is what makes IsHeader true.
            header.HeaderId = header.Id;
            header.RootId = header.Id;
            // Each finding names the header as parent, header and root, so all three records share
            // one RootId.
            var pulse = new RENRILIORecord { PatientId = patientId, EndId = 1001, ParentId = header.Id, HeaderId = header.Id, RootId = header.Id, DoctorId = 42, ClinicId = 1, Level = 1, ValueA = 72 };
            var pressure = new RENRILIORecord { PatientId = patientId, EndId = 1002, ParentId = header.Id, HeaderId = header.Id, RootId = header.Id, DoctorId = 42, ClinicId = 1, Level = 1, ValueA = 120 };
            await writer.AddRecordsTree(new[] { header, pulse, pressure });
            Console.WriteLine($"Stored a tree of 3 records for patient {patientId}, header {header.Id.Value}");

            var tree = await reader.GetRecordsByHeaderId(header.Id);
            Console.WriteLine($"By header: {string.Join(", ", tree.OrderBy(r => r.Level).Select(r => $"entity {r.EndId.Value} level {r.Level} value {r.ValueA}"))}");
            var filtered = await reader.GetRecordsByFilter(new Filter { PatientIds = { patientId }, EndIds = { "1001" } });
            // Single throws unless exactly one record of this patient matches entity 1001.
            Console.WriteLine($"By filter (entity 1001): {filtered.Count} record(s), value {filtered.Single().ValueA}");

            Console.WriteLine($"Active records before cancelling: {(await reader.GetPatientsActiveRecords(patientId)).Count()}");
            await writer.CancelRecordsTrees(new[] { header.Id }, 42);
            Console.WriteLine($"Active records after cancelling: {(await reader.GetPatientsActiveRecords(patientId)).Count()}");

            // The bus is not taken from the service provider; it gets its own MongoClient from
            // MONGO_DB_CNNSTR.
            IEventBusManager eventBus = new EventBusManager(new MongoClient(Environment.GetEnvironmentVariable("MONGO_DB_CNNSTR")));
            await eventBus.SaveFilter(new RENRILIORecordsTreeFilter { FilterId = Guid.NewGuid(), OwnerId = patientId, Entities = new RENRILIOId[] { 1001, 1002 } });
            var filters = await eventBus.GetAllFilters(patientId);
            Console.WriteLine($"Event filters of owner {patientId}: {string.Join("; ", filters.Select(f => string.Join(",", f.Entities.Select(e => e.Value))))}");
        }
    }
}
