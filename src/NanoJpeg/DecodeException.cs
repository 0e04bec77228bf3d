/*
 * This exception carries an ErrorCode, and its message is that code's ToString text.
 */
using System;

namespace NanoJpeg
{
    public class DecodeException : Exception
    {
        private readonly ErrorCode errorCode;

        public ErrorCode ErrorCode
        {
            get { return errorCode; }
        }

        public DecodeException(ErrorCode ErrorCode) : base(ErrorCode.ToString())
        {
            errorCode = ErrorCode;
        }
    }
}
