/*
 * Internal enum whose single member is get_pat_status_entity, for patient record lookups.
 */
namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    enum GetRecordsForPatientsFuncNames
    {
        get_pat_status_entity
    }
}
