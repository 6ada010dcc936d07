/*
 * Validates batches of records and hands them to RENRILIORecordsRepository, and wraps the
 * repository's cancel and replace calls. Each public method takes an event id from EvId.Get and
 * runs extension checks that append their messages to a StringBuilder. When a check fails, the
 * method throws CheckException carrying that text. Check failures are logged with the serialized
 * records. Other exceptions are logged with the inputs and then rethrown to the caller.
 */
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Enums.Promts;
using RENRILIO.CoreLib.Data.Extensions;
using RENRILIO.CoreLib.Exceptions;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.CoreLib.Services.Repositories;
using RENRILIO.CoreLib.Constants;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SM.Logging;
using System.Text;

namespace RENRILIO.CoreLib.Services
{
    public class RENRILIOWriter : IEMCWriter
    {
        private readonly RENRILIORecordsRepository _renrilioRecordsRepository;
        private readonly ILogger<RENRILIOWriter> _logger;

        public RENRILIOWriter(RENRILIORecordsRepository repo, ILogger<RENRILIOWriter> logger)
        {
            this._renrilioRecordsRepository = repo;
            this._logger = logger;
        }

        public async Task AddPatientsData(ulong patientId, BsonDocument bsonDocument, ulong entity)
        {
            // Builds one Protocol record that starts at the patient and ends at the given entity,
            // attributed to the system doctor and clinic and parsed as JSON. It is routed through
            // AddRecordsTree so that it gets the same tree validation as a batch.
            RENRILIORecord record = new(bsonDocument)
            {
                PatientId = patientId,
                EndId = entity,
                StartId = patientId,
                DoctorId = RENRILIOConstants.SystemDoctor,
                ClinicId = RENRILIOConstants.SystemLPU,
                Type = RENRILIODataType.Protocol,
                ParsingPromt = new(bsonContentType: BsonContentType.Json)
            };
            await AddRecordsTree(new[] { record });
        }

        public async Task AddRecordsTree(IEnumerable<RENRILIORecord> records)
        {
            var eventId = EvId.Get();
            try
            {
                StringBuilder stringBuilder = new();
                // The && chain stops at the first failing check. For example, if CheckRecords
                // fails, CheckTreeStructure never runs. CheckNoDoubledIds takes no builder, so a
                // batch that fails only on duplicates throws with no text from that check.
                if (records.CheckRecords(stringBuilder) && records.CheckTreeStructure(stringBuilder) && records.CheckNoDoubledIds())
                {
                    await _renrilioRecordsRepository.AddRecords(records);
                }
                else
                {
                    // The exception message is whatever the checks appended before the chain
                    // stopped.
                    throw new CheckException(stringBuilder.ToString());
                }

            }
            catch (CheckException e)
            {
                // The CheckException clause must come before the general one. This way validation
                // failures are logged with the full record payload instead of the bare "Error!"
                // entry.
                _logger?.LogError(eventId, e, "{records}", JsonConvert.SerializeObject(records));
                throw e;
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }

        public async Task AttachRecords(IEnumerable<RENRILIORecord> records)
        {
            var eventId = EvId.Get();
            try
            {
                StringBuilder stringBuilder = new();
                // Same flow as AddRecordsTree, except that CheckNoHeaders replaces
                // CheckTreeStructure.
                if (records.CheckRecords(stringBuilder) && records.CheckNoHeaders(stringBuilder) && records.CheckNoDoubledIds())
                {
                    await _renrilioRecordsRepository.AddRecords(records);
                    return;
                }
                else
                {
                    throw new CheckException(stringBuilder.ToString());
                }
            }
            catch (CheckException e)
            {
                _logger?.LogError(eventId, e, "{records}", JsonConvert.SerializeObject(records));
                throw e;
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }

        public async Task CancelRecords(IEnumerable<RENRILIOId> ids, ulong autor)
        {

            var eventId = EvId.Get();
            try
            {
                // An empty id set returns without calling the repository. The ids sequence is
                // enumerated again by the repository, so a lazy sequence runs twice.
                if (ids.Any())
                {
                    // Passes false as the second argument and an explicit Cancelled status,
                    // whereas CancelRecordsTrees passes true and no status.
                    await _renrilioRecordsRepository.Cancel(autor, false, RENRILIODataStatus.Cancelled, ids);
                }
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, "{ids} {autor}", JsonConvert.SerializeObject(ids), autor);
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }

        /// <summary>
        /// Internal overload that cancels whole record objects. It has no empty-input guard, so an
        /// empty call still reaches the repository.
        /// </summary>
        internal async Task CancelRecords(params RENRILIORecord[] records)
        {
            var eventId = EvId.Get();
            try
            {
                await _renrilioRecordsRepository.Cancel(records);
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, "{records}", JsonConvert.SerializeObject(records));
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }

        public async Task CancelRecordsTrees(IEnumerable<RENRILIOId> ids, ulong autor)
        {

            var eventId = EvId.Get();
            try
            {
                // Unlike CancelRecords, an empty id set is not filtered out here. ToArray
                // materializes the ids once before the call.
                await _renrilioRecordsRepository.Cancel(autor, true, ids.ToArray());
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, "{ids} {autor}", JsonConvert.SerializeObject(ids), autor);
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }

        public async Task ReplaceRecords(IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIOId> ids, ulong autor, RENRILIODataStatus? newStatus)
        {
            var eventId = EvId.Get();
            try
            {

                StringBuilder stringBuilder = new();
                // The checks run in the reverse order to AddRecordsTree. If duplicates are found,
                // CheckRecords is skipped and the builder stays empty.
                if (records.CheckNoDoubledIds() && records.CheckRecords(stringBuilder))
                {
                    // The final false is the flag that ReplaceRecordsByHeaderIds sets to true.
                    await _renrilioRecordsRepository.ReplaceRecords(records, ids, autor, newStatus, false);
                }
                else
                {
                    throw new CheckException(stringBuilder.ToString());
                }
            }
            catch (CheckException e)
            {
                _logger?.LogError(eventId, e, "{records}", JsonConvert.SerializeObject(records));
                throw e;
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, "{records} {ids} {autor}", JsonConvert.SerializeObject(records), JsonConvert.SerializeObject(ids), autor);
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }

        public async Task ReplaceRecordsByHeaderIds(IEnumerable<RENRILIORecord> records, RENRILIOId id, ulong autor, RENRILIODataStatus? newStatus)
        {
            var eventId = EvId.Get();
            // The single header id is wrapped in a list so that it fits the repository's
            // ReplaceRecords signature. The list is built before the try so that the error log can
            // serialize it.
            List<RENRILIOId> ids = new() { id };
            try
            {

                StringBuilder stringBuilder = new();
                if (records.CheckNoDoubledIds() && records.CheckRecords(stringBuilder))
                {
                    await _renrilioRecordsRepository.ReplaceRecords(records, ids, autor, newStatus, true);
                }
                else
                {
                    throw new CheckException(stringBuilder.ToString());
                }
            }
            catch (CheckException e)
            {
                _logger?.LogError(eventId, e, "{records}", JsonConvert.SerializeObject(records));
                throw e;
            }
            catch (Exception e)
            {
                _logger?.LogError(eventId, "{records} {ids} {autor}", JsonConvert.SerializeObject(records), JsonConvert.SerializeObject(ids), autor);
                _logger?.LogError(eventId, e, "Error!");
                throw e;
            }
        }
    }
}
