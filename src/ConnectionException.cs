/*
 * Exception that carries a connector StatusCodes value with the message and an optional inner
 * exception, so callers can report a specific status.
 */
using System;

using PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    public class ConnectionException : Exception
    {
        public ConnectionException(StatusCodes status_code, string message, Exception inner_exception = null)
            : base(message, inner_exception)
        {
            StatusCode = status_code;
        }

        public StatusCodes StatusCode { get; }
    }
}
