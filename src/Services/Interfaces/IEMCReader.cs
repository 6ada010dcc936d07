using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Models;
using RENRILIO.CoreLib.Models.Measurer;
using RENRILIO.CoreLib.Services.Repositories.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENRILIO.CoreLib.Services.Interfaces
{
    /// <summary>
    /// Интерфейс загрузки данных из хранилища
    /// </summary>
    public interface IEMCReader
    {
        /// <summary>
        /// Проверяет наличие у пациента типа событий
        /// </summary>
        /// <param name="patientId">Id пациента</param>
        /// <param name="entityId">Id типа события</param>
        /// <param name="status">Статус записи</param>
        Task<bool> CheckPatientsEntity(ulong patientId, RENRILIOId entityId, RENRILIODataStatus? status = null);

        /// <summary>
        /// Проверяет наличие у пациента списка типов событий
        /// </summary>
        /// <param name="patientId">Id пациента</param>
        /// <param name="entitiesIds">Id типов события</param>
        /// <param name="status">Статус записей в деревьях</param>
        Task<List<(RENRILIOId el, bool result)>> CheckPatientsEntities(ulong patientId, IEnumerable<RENRILIOId> entitiesIds, RENRILIODataStatus? status = null);
        /// <summary>
        /// Extended reads take an optional measurer configuration; null is the default.
        /// </summary>
        Task<List<RENRILIORecord>> GetRecordsByHeaderExtended(RENRILIOId headerId, GetRecordsByHeaderIdMeasurer measurerConfig = null);
        Task<Dictionary<RENRILIOId, List<RENRILIORecord>>> GetRecordsByHeadersExtended(HashSet<RENRILIOId> headerIds, GetRecordsByHeaderIdMeasurer measurerConfig = null);
        /// <summary>
        /// tryGetAll defaults to false.
        /// </summary>
        Task<List<RENRILIORecord>> GetRecordsByFilterExtended(Filter filter, bool tryGetAll = false, GetRecordsByHeaderIdMeasurer measurerConfig = null);

        /// <summary>
        /// Выгружает все деревья, подсоединенные к головному, по заданному фильтру
        /// </summary>
        /// <param name="filter">Фильтр выгрузки</param>
        Task<List<RENRILIORecord>> GetRecordsByFilter(Filter filter);

        /// <summary>
        /// Получает записи по заданному фильтру
        /// </summary>
        Task<List<RENRILIORecord.RENRILIORecordLite>> GetRecordsByFilterLite(FilterExtendedForLite filter);

        /// <summary>
        /// Подсчитывает количество записей по фильтру
        /// </summary>
        Task<long> CountRecordsByFilterLite(FilterExtendedForLite filter);
        /// <summary>
        /// The chart groups by hour unless another width is passed.
        /// </summary>
        Task<TimeChart> GetChartByFilterLite(FilterExtendedForLite filter, TimeIntegrationRectangleWidth rectangleWidth = TimeIntegrationRectangleWidth.Hour);
        /// <summary>
        /// Without an explicit request type, the statistic counts end ids.
        /// </summary>
        Task<StatResult> GetStatisticByFilterLite(FilterExtendedForLite filter, StatisticRequestType reqType = StatisticRequestType.CountEndIds);

        /// <summary>
        /// Возвращает статистику врачей
        /// </summary>
        /// <param name="doctorsIds">Айдишники докторов</param>
        /// <param name="entitiesForCount">Айдишники сущностей</param>
        /// <param name="startTime">Начальная дата</param>
        /// <param name="dateTime">Конечная дата</param>
        Task<IEnumerable<DoctorChart>> GetDoctorsStatistic(IEnumerable<ulong> doctorsIds, IEnumerable<RENRILIOId> entitiesForCount, DateTime startTime, DateTime dateTime);

        /// <summary>
        /// Выгружает все записи пациента
        /// </summary>
        /// <param name="patientId">Id пациента</param>
        /// <param name="entity">Тип запрашиваемых объектов</param>
        /// <param name="status">Статус записей в древе</param>
        /// <param name="feelProtos">Нужно ли заполнять протоколы</param>
        Task<IEnumerable<RENRILIORecord>> GetPatientsData(ulong patientId, ulong entity, RENRILIODataStatus? status = null, bool feelProtos = true);

        /// <summary>
        /// Возвращает документ по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор запрашиваемого документа</param>
        Task<RENRILIORecord> GetRecordById(RENRILIOId id, bool feelProtos = false);

        /// <summary>
        /// Protocols are not filled unless feelProtos is true.
        /// </summary>
        Task<IEnumerable<RENRILIORecord>> GetRecordsByHeaderId(RENRILIOId headerId, bool feelProtos = false);


        /// <summary>
        /// Метод выгружает актуальную запись по id пациента
        /// </summary>
        /// <param name="patientId">Пациент.</param>
        /// <param name="feelProtos">Заполнить Протоколы</param>
        /// <param name="headerOnly">Выгрузить только головные записи</param>
        /// <returns>Список записей.</returns>
        Task<IEnumerable<RENRILIORecord>> GetPatientsActiveRecords(ulong patientId, bool feelProtos = false, bool headerOnly = false);

        /// <summary>
        /// A null status is accepted here, unlike the status-free overload below.
        /// </summary>
        Task<IEnumerable<RENRILIORecord>> GetPatientsRecordsByStatusAndEntity(ulong patientId, RENRILIODataStatus? status, ulong entity, bool feelProtos = false);
        Task<IEnumerable<RENRILIORecord>> GetPatientsRecordsByEntity(ulong patientId, ulong entity, bool feelProtos = false);

        /// <summary>
        /// Метод выгружает последний слепок по времени для указанного пациента
        /// </summary>
        /// <param name="patientId">Идентификатор пациента</param>
        /// <param name="timestamp">Таймстэмп</param>
        /// <param name="feelProtos">Нужно ли заполнять протоколы</param>
        /// <param name="headerOnly">Выгружать только головные записи</param>
        /// <returns>Головные записи</returns>
        Task<IEnumerable<RENRILIORecord>> GetPatientMask(ulong patientId, DateTime timestamp, bool feelProtos = false, bool headerOnly = false);

        /// <summary>
        /// Метод возвращает записи в пределах заданных дат для указанного пациента. Используется в перенесенном аналоге EventBusManagers
        /// </summary>
        /// <param name="patientId">Id пациента</param>
        /// <param name="minTime">Начальная дата (при null выгружаются записи с начала времён)</param>
        /// <param name="maxTime">Конечная дата (при null выгружаются записи включая конца всех времён)</param>
        /// <param name="limit">Максимальное количество записей</param>
        /// <param name="skip">Количество записей, которые нужно пропустить</param>
        /// <param name="feelProtos">Выгружать ли протоколы (иначе они будут null)</param>
        /// <param name="headerOnly">Выгружать только головные записи</param>
        /// <returns>Записи</returns>
        Task<IEnumerable<RENRILIORecord>> GetPatientRecordsByPeriod(ulong patientId, DateTime? minTime, DateTime? maxTime, int? limit, int? skip, bool feelProtos = false, bool headerOnly = false);
    }
}
