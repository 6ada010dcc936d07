/*
 * Turns a raw long into a data status or data type enum, falling back to Common or Unspec when the
 * number names no defined member.
 */
using RENRILIO.CoreLib.Data.Enums;

namespace RENRILIO.CoreLib.Data.Extensions
{
    static class Int64Extensions
    {
        public static RENRILIODataStatus GetDataStatus(this long data) => System.Enum.IsDefined(typeof(RENRILIODataStatus), data) ?
            (RENRILIODataStatus)data :
            RENRILIODataStatus.Common;

        public static RENRILIODataType GetDataType(this long data) => System.Enum.IsDefined(typeof(RENRILIODataType), data) ?
            (RENRILIODataType)data :
            RENRILIODataType.Unspec;
    }
}
