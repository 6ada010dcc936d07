/*
 * Internal enum naming cancellation by record ids and by header ids.
 */
namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    enum CancellationFuncName
    {
        cancell_records_by_ids,
        cancell_records_by_header_ids
    }
}
