/*
 * ArgumentException subtype carrying only a message, for failed checks.
 */
using System;

namespace RENRILIO.CoreLib.Exceptions
{
    public class CheckException : ArgumentException
    {
        public CheckException(string message) : base(message) { }
    }
}
