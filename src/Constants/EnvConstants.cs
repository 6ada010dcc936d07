/*
 * Names of the environment variables expected to hold the MongoDB and Tarantool connection
 * strings.
 */
namespace RENRILIO.CoreLib.Constants
{
    public static class EnvConstants
    {
        public const string MongoConnectionString_VariableName = "MONGO_DB_CNNSTR";
        public const string TarantoolConnectionString_VariableName = "TARANTOOL_CNNSTR";
    }
}
