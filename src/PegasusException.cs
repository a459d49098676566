/*
 * Exception types for the driver wrapper. CheckResult turns each native failure code into
 * GeneralFailure, NotInitialised, NotConnected or Internal. The version check throws
 * VersionMismatchException, whose message lists the supported versions. All of them derive from
 * PegasusException, so callers can catch every device error with one handler.
 */
using System;
using System.Runtime.Serialization;

namespace Welmelio.Pegasus
{
    [Serializable]
    public class PegasusException : Exception
    {
        public PegasusException() { }
        public PegasusException(string message) : base(message) { }
        public PegasusException(string message, Exception innerException) : base(message, innerException) { }
        protected PegasusException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class GeneralFailureException : PegasusException
    {
        public GeneralFailureException() { }
    }

    [Serializable]
    public class NotInitialisedException : PegasusException
    {
        public NotInitialisedException() { }
    }

    [Serializable]
    public class NotConnectedException : PegasusException
    {
        public NotConnectedException() { }
    }

    [Serializable]
    public class InternalException : PegasusException
    {
        public InternalException() { }
    }

    [Serializable]
    public class VersionMismatchException : PegasusException
    {
        /// <summary>
        /// Only this subclass carries a message.
        /// </summary>
        public VersionMismatchException(string message) : base(message) { }
    }
}
