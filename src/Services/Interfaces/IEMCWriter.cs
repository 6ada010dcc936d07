using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using MongoDB.Bson;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENRILIO.CoreLib.Services.Interfaces
{
    /// <summary>
    /// Интерфейс для записи и обновления данных
    /// </summary>
    public interface IEMCWriter
    {
        /// <summary>
        /// Метод добавляет корневую запись в дерево
        /// </summary>
        /// <param name="patientId">Пациент, которому добавляется запись</param>
        /// <param name="bsonDocument">Запись</param>
        /// <param name="entity">Тип записи</param>
        Task AddPatientsData(ulong patientId, BsonDocument bsonDocument, ulong entity);

        /// <summary>
        /// Метод последовательно добавляет каждый корень дерева с его подветкой.
        /// </summary>
        Task AddRecordsTree(IEnumerable<RENRILIORecord> records);

        Task AttachRecords(IEnumerable<RENRILIORecord> records);
        /// <summary>
        /// newStatus is null when the status does not change.
        /// </summary>
        Task ReplaceRecords(IEnumerable<RENRILIORecord> records, IEnumerable<RENRILIOId> ids, ulong autor, RENRILIODataStatus? newStatus);

        /// <summary>
        /// Метод замены корней. Нужно кидать только проверенные корни.
        /// </summary>
        /// <param name="records">Новые записи</param>
        /// <param name="id">Корни для замены</param>
        /// <param name="autor">Автор действия</param>
        /// <param name="newStatus">Новый статус записей после действия или null, если статус не менялся</param>
        Task ReplaceRecordsByHeaderIds(IEnumerable<RENRILIORecord> records, RENRILIOId id, ulong autor, RENRILIODataStatus? newStatus);
        /// <summary>
        /// Cancels records by their own ids; use CancelRecordsTrees to cancel whole trees by header
        /// ids.
        /// </summary>
        Task CancelRecords(IEnumerable<RENRILIOId> ids, ulong autor);

        /// <summary>
        /// Выполняет отмену дерева записей по корневым записям
        /// </summary>
        /// <param name="ids">Головные записи отменяемых деревьев</param>
        /// <param name="autor">Id автора</param>
        Task CancelRecordsTrees(IEnumerable<RENRILIOId> ids, ulong autor);
    }
}
