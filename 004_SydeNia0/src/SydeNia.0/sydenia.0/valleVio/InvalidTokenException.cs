/*
 * Exception thrown by the authenticated Get when the server's error body reports that the token
 * was not found, so callers can fall back to offline data.
 */
using System;

namespace dorvezo.valleVio
{
    public class InvalidTokenException : Exception
    {
        public InvalidTokenException():base()
        {

        }

        public InvalidTokenException(string message):base(message)
        {

        }

        public InvalidTokenException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
