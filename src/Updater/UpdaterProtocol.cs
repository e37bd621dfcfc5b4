/*
 * Declares updater exception types: protocol failures, which can wrap an inner exception, and
 * signature and integrity failures, which carry only a message.
 */
using System;

namespace AutoBak2.Updater
{
    public class UpdaterProtocolException : Exception
    {
        public UpdaterProtocolException(string msg) : base(msg) { }
        public UpdaterProtocolException(string msg, Exception inner) : base(msg, inner) { }
    }

    public class SignatureException : Exception
    {
        public SignatureException(string msg) : base(msg) { }
    }

    public class IntegrityException : Exception
    {
        public IntegrityException(string msg) : base(msg) { }
    }
}
