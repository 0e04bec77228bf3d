using System;

namespace Valsafen
{
    /// <summary>
    /// The outcome of a request. default (all fields zero) means no send happened.
    /// </summary>
    public struct WebRequestResponse
    {
        public bool success;
        public HttpStatusCode statusCode;
        /// <summary>
        /// The response body.
        /// </summary>
        public byte[] attachment;
        public Exception exception;
    }
}
