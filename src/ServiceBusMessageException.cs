/*
 * Exception that passes a caller-supplied message and inner exception unchanged to its base.
 */
using System;

namespace Melmedex.Application.Azure
{
    public class ServiceBusMessageException : Exception
    {
        public ServiceBusMessageException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
