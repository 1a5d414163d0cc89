/*
 * Internal exception type that carries a message plus the exception that caused it.
 */
using System;

namespace SydeRio
{
    internal class CalbeTorException : Exception
    {
        /// <summary>
        /// Both arguments go unchanged to the base Exception constructor.
        /// </summary>
        public CalbeTorException(string message, Exception e)
            : base(message, e)
        {
        }
    }
}
