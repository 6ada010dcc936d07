/*
 * Long-backed record tree kinds; Unspec is -1, and the pointer kinds sit at 30 and 40.
 */
namespace RENRILIO.CoreLib.Data.Enums
{
    /// <summary>
    /// Тип дерева обращения
    /// </summary>
    public enum RENRILIODataType : long
    {
        Unspec = -1,
        Protocol = 0,
        Subject = 1,
        Fact = 2,
        HeaderPointer = 30,
        StartPointer = 40,
    }
}
