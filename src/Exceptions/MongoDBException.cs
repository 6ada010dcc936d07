/*
 * Converts exceptions into MongoDBException by inspecting their message text and Source. When
 * throwIfNotMongoDB is true, ProcessException never returns normally, because every path ends in a
 * throw.
 */
using System;
using System.Data.Common;

namespace RENRILIO.CoreLib.Exceptions
{
    public class MongoDBException : DbException
    {
        internal static readonly string MongoDBDisconnectedMessage = "MongoDB is not avaliable!";

        public MongoDBException(string message) : base(message)
        {
        }

        public MongoDBException(string message, Exception exception) : base(message, exception)
        {
        }


        /// <summary>
        /// Checks run in order, and the first match wins: a message containing "mongo" in any case,
        /// then write-conflict retry text, then a Source containing MongoDB. With throwIfNotMongoDB
        /// false, an exception that matches none of them returns silently.
        /// </summary>
        public static void ProcessException(Exception ex, bool throwIfNotMongoDB = true)
        {
            if (ex.Message.ToLower().Contains("mongo"))
            {
                // A 30000 ms server-selection timeout is reported with the shared disconnected
                // message instead of the driver's text.
                if (ex.Message.Contains("A timeout occurred after 30000ms selecting a server using CompositeServerSelector"))
                {
                    //MongoDB not avaliable
                    throw new MongoDBException(MongoDBDisconnectedMessage, ex);
                }
                throw new MongoDBException(ex.Message, ex);
            }
            else if (ex.Message.ToLower().Contains("writeconflict error") && ex.Message.ToLower().Contains("please retry your operation or multi-document transaction"))
            {
                throw new MongoDBException(ex.Message, ex);
            }
            else if (ex.Source.Contains("MongoDB"))
            {
                // Under a MongoDB source, an "unavailable" message becomes a disconnect, and any
                // other message keeps its own text.
                if (ex.Message.Contains("unavailable"))
                {
                    throw new MongoDBException(MongoDBDisconnectedMessage, ex);
                }
                throw new MongoDBException(ex.Message, ex);
            }

            if (throwIfNotMongoDB)
                throw ex;
        }
    }
}
