/*
 * Filtering step kinds; the members have no explicit numbers, so values follow declaration order
 * from Id at 0 to Additional at 12, and reordering members changes their numeric values.
 */
namespace RENRILIO.CoreLib.Models
{
    public enum FilteringStepType
    {
        Id,
        RootId,
        RootToEnd,
        RootToEndWithCheckingChildren,
        HeaderToEndWithCheckingChildren,
        HeaderToHeaderByDifferentConditions,
        RootToHeaderByDifferentConditions,
        RootToHeader,
        RootToHeaderSingleLevelChildren,
        HeaderId,
        LookupFromHeaderId,
        StepFromRootId,
        Additional
    }
}
