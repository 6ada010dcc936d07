/*
 * MongoDB database and collection names; the class has no access modifier, so only this assembly
 * can use them.
 */
namespace RENRILIO.CoreLib.Constants
{
    static class SystemConstants
    {
        public const string MongoDatabaseName = "RENRILIO";
        public const string FiltersCollection = "RENRILIOEventsFilters";
        public const string MongoMainCollectionsName = "Records";
        public const string MongoStatusLogsCollectionsName = "StatusLogs";
    }
}
