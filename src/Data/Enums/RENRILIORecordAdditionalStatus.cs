/*
 * Byte-backed extra record role; zero, the default value, means Unspec.
 */
namespace RENRILIO.CoreLib.Data.Enums
{
    public enum RENRILIORecordAdditionalStatus : byte
    {
        Unspec = 0,
        Target = 1,
        Assistant = 2
    }
}
