/*
 * Internal enum naming record replacement, both directly and by headers.
 */
namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    enum ReplaceRecordsFuncNames
    {
        replace_records,
        replace_records_by_headers
    }
}
