using System;

namespace Valsafen
{
    /// <summary>
    /// The outcome of a request. default (all fields zero) means no send happened.
    /// </summary>
    public struct WebRequestResponse : IEquatable<WebRequestResponse>
    {
        public bool success;
        public HttpStatusCode statusCode;
        /// <summary>
        /// The response body.
        /// </summary>
        public byte[] attachment;
        public Exception exception;

        public bool Equals(WebRequestResponse other)
        {
            return success == other.success && statusCode == other.statusCode && ReferenceEquals(attachment, other.attachment) && ReferenceEquals(exception, other.exception);
        }

        public override bool Equals(object obj) => obj is WebRequestResponse other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(success, statusCode, attachment, exception);
    }
}
