/*
 * Four patient mask names: router and mongo variants, each with a headers variant.
 */
namespace RENRILIO.CoreLib.Services.Repositories.Enums
{
    enum GetPatientMaskFuncNames
    {
        get_pat_mask_router,
        get_pat_mask_router_headers,
        get_pat_mask_mongo,
        get_pat_mask_mongo_headers
    }
}
