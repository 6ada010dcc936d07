/*
 * Internal enum whose single member is add_records, used for adding data.
 */
namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    enum AddDataFuncNames
    {
        add_records
    }
}
