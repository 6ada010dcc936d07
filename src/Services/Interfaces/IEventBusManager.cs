using RENRILIO.CoreLib.EventBus;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RENRILIO.CoreLib.Services.Interfaces
{
    /// <summary>
    /// Интерфейс, описывающий работу с шиной данных
    /// </summary>
    public interface IEventBusManager
    {
        /// <summary>
        /// Сохраняет фильтр
        /// </summary>
        /// <param name="renriLioRecordsTreeFilter">Фильтр для сохранения</param>
        Task SaveFilter(RENRILIORecordsTreeFilter renriLioRecordsTreeFilter);

        /// <summary>
        /// Отменяет все привязанные к пользователю фильтры
        /// </summary>
        /// <param name="ownerId">Id пользователя</param>
        Task CancellAllFilters(ulong ownerId);

        /// <summary>
        /// Возвращает все привязанные к пользователю фильтры
        /// </summary>
        /// <param name="ownerId">Id пользователя</param>
        Task<List<RENRILIORecordsTreeFilter>> GetAllFilters(ulong ownerId);
    }
}
