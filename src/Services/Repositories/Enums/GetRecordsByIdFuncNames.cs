namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    /// <summary>
    /// Название функции выгрузки данных по id записей
    /// </summary>
    enum GetRecordsByIdFuncNames
    {
        /// <summary>
        /// Member names match the server function names, so renaming a member changes the name that
        /// is called.
        /// </summary>
        get_record_by_id,
        get_records_by_header_id
    }
}
