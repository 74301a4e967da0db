/*
 * Exception carrying a message and, optionally, the inner exception that caused it.
 */
using System;

namespace CaldaDex.Services.Library;

public class SecurityException : Exception
{
    public SecurityException(string message) : base(message) { }
    public SecurityException(string message, Exception innerException) : base(message, innerException) { }
}
