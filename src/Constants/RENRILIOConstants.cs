
/*
 * Three static ulong values; SystemLPU and SystemDoctor hold the same number.
 */
namespace RENRILIO.CoreLib.Constants
{
    public static class RENRILIOConstants
    {
        public static ulong SystemLPU = 1170099UL;
        public static ulong SystemDoctor = 1170099UL;
        public static ulong SystemPatient = 10119UL;
    }
}
