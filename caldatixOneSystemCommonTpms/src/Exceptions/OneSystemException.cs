/*
 * Library-specific exception that carries a message and an optional inner exception.
 */
using System;

namespace caldatix.OneSystem.Common.Tpms.Exceptions;

public class OneSystemException : Exception
{
    public OneSystemException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
