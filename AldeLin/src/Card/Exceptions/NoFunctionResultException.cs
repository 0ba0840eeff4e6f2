/*
 * Exception type with the three usual constructors; the parameterless one takes its message from
 * the string resource ERROR_NO_FILE_SPECIFIED, and the others pass everything to Exception.
 */
using System;
using AldeLin.Resources.Strings;

namespace AldeLin.Card.Exceptions
{
    class NoFunctionResultException : Exception
    {

        public NoFunctionResultException() : base(Strings.ERROR_NO_FILE_SPECIFIED)
        {
        }


        public NoFunctionResultException(string message) : base(message)
        {
        }

        public NoFunctionResultException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
