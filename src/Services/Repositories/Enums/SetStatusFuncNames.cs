namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    /// <summary>
    /// Названия функций для выполнения действия по смене статуса записи
    /// </summary>
    enum SetStatusFuncNames
    {
        /// <summary>
        /// Функция смены статуса корней. Работает только при переводе не назад
        /// </summary>
        set_records_status_by_ids ,

        /// <summary>
        /// Функция смены статуса всех записей в древе. Работает только при переводе не назад
        /// </summary>
        set_records_status_by_header_ids
    }
}
