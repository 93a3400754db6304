/*
 * Exception thrown by UnidanfeServices for console errors, monitor .err files and wait timeouts.
 */
using System;

namespace Evvinor.Unidanfe.Exceptions
{
    public class UnidanfeException : Exception
    {
        public UnidanfeException(string message) : base(message)
        {
        }

        public UnidanfeException()
        {
        }
    }
}
