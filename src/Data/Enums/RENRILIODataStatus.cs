namespace RENRILIO.CoreLib.Data.Enums
{
    //Данный enum иллюстрирует статус элемента.
    public enum RENRILIODataStatus : long
    {
        /// <summary>
        /// The underlying type is long, so stored numeric values must stay exactly as listed.
        /// </summary>
        Phantom = 1,
        Common = 0,
        Cancelled = -100,
        Test = -100500
    }
}
