/*
 * Maps exceptions from a Tarantool client to TarantoolException with one of two fixed messages,
 * matching on exception type and message fragments. Every AggregateException is converted: an auth
 * failure gets the bad-auth message, and anything else gets the disconnected message.
 * Disposed-object and invalid-operation errors are converted only when their text matches.
 * Anything else is rethrown unchanged, or ignored when throwifNotTarantool is false.
 */
using System;
using System.Data.Common;

namespace RENRILIO.CoreLib.Exceptions
{
    public class TarantoolException : DbException
    {
        public TarantoolException(string message) : base(message)
        {
        }
        public TarantoolException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public static readonly string TarantoolDisconnectedMessage = "Tarantool is not avaliable!";




        /// <summary>
        /// The ...Text constants are substrings searched for in incoming messages, while the
        /// ...Message constants become the new exception's message.
        /// </summary>
        internal static readonly string BadAuthMessage = "Bad auth parameters for Tarantool!";
        internal static readonly string AuthFailedText = "User not found or supplied credentials are invalid";
        internal static readonly string ConnectionFailedText = "Resource temporarily unavailable";
        internal static readonly string DisposedObjectText = "access a disposed object";
        internal static readonly string NotConnectedText = "method before calling any other operations.";
        public static void ProcessException(Exception exception, bool throwifNotTarantool = true)
        {
            if (exception is AggregateException ae)
            {
                if (ae.Message.Contains(AuthFailedText))
                {
                    throw new TarantoolException(BadAuthMessage, ae);
                }
                else if (ae.Message.Contains(ConnectionFailedText))
                {
                    throw new TarantoolException(TarantoolDisconnectedMessage, ae);
                }
                // An aggregate matching neither text is still treated as a disconnect, so the
                // ConnectionFailedText branch gives the same outcome as this fallback.
                throw new TarantoolException(TarantoolDisconnectedMessage, ae);
            }
            else if (exception is ObjectDisposedException ode)
            {
                // A disposed-object exception whose message lacks this text falls through to the
                // final throwifNotTarantool check.
                if (ode.Message.Contains(DisposedObjectText))
                {
                    throw new TarantoolException(TarantoolDisconnectedMessage, ode);
                }
            }
            else if (exception is InvalidOperationException ioe)
            {
                // Only an InvalidOperationException whose message contains NotConnectedText is
                // converted.
                if (ioe.Message.Contains(NotConnectedText))
                {
                    throw new TarantoolException(TarantoolDisconnectedMessage, ioe);
                }
            }


            if (throwifNotTarantool)
                throw exception;
        }
    }
}
