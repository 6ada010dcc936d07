/*
 * Pins how the two exception types translate driver and connector failures. ProcessException
 * throws the library's own exception for a failure it recognises, either with a fixed message or
 * with the original as InnerException. Anything else is rethrown unchanged, unless the flag for
 * foreign exceptions is false, in which case the call returns quietly.
 */
using System;
using RENRILIO.CoreLib.Exceptions;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    public class ExceptionsTests
    {
        [Fact]
        public void MongoDBException_MapsDriverFailures()
        {
            var timeout = Assert.Throws<MongoDBException>(() => MongoDBException.ProcessException(
                new TimeoutException("A timeout occurred after 30000ms selecting a server using CompositeServerSelector (mongo)")));
            Assert.Equal("MongoDB is not avaliable!", timeout.Message);

            // This case and the unrelated one below are both InvalidOperationException and differ
            // only in message and Source, which is what decides whether the exception is wrapped.
            var other = new InvalidOperationException("mongo write failed");
            Assert.Same(other, Assert.Throws<MongoDBException>(() => MongoDBException.ProcessException(other)).InnerException);

            var conflict = new Exception("WriteConflict error: please retry your operation or multi-document transaction.");
            Assert.Same(conflict, Assert.Throws<MongoDBException>(() => MongoDBException.ProcessException(conflict)).InnerException);

            var unrelated = new InvalidOperationException("unrelated") { Source = "App" };
            Assert.Same(unrelated, Assert.Throws<InvalidOperationException>(() => MongoDBException.ProcessException(unrelated)));
            MongoDBException.ProcessException(unrelated, throwIfNotMongoDB: false);
        }

        [Fact]
        public void TarantoolException_MapsConnectorFailures()
        {
            // The credential message is found inside an AggregateException; any other inner
            // message, such as "x" below, is read as a lost connection.
            var auth = Assert.Throws<TarantoolException>(() => TarantoolException.ProcessException(
                new AggregateException(new Exception("User not found or supplied credentials are invalid"))));
            Assert.Equal("Bad auth parameters for Tarantool!", auth.Message);

            var lost = Assert.Throws<TarantoolException>(() => TarantoolException.ProcessException(new AggregateException(new Exception("x"))));
            Assert.Equal(TarantoolException.TarantoolDisconnectedMessage, lost.Message);

            // A disposed object and a call made before Connect are also taken as connector
            // failures.
            Assert.Throws<TarantoolException>(() => TarantoolException.ProcessException(new ObjectDisposedException("box", "Cannot access a disposed object")));
            Assert.Throws<TarantoolException>(() => TarantoolException.ProcessException(new InvalidOperationException("Call Connect method before calling any other operations.")));

            var unrelated = new InvalidOperationException("unrelated");
            Assert.Same(unrelated, Assert.Throws<InvalidOperationException>(() => TarantoolException.ProcessException(unrelated)));
            TarantoolException.ProcessException(unrelated, throwifNotTarantool: false);
        }
    }
}
