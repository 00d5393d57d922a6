/*
 * Exception types of the Tix service, each deriving directly from Exception, so catching one never
 * catches another. Every class is [Serializable] and has the protected SerializationInfo
 * constructor, which the formatter needs to rebuild an instance;
 * ValidatedResponseNetworkDataPackage deserializes the answer with BinaryFormatter and throws it
 * if it is an Exception, so removing either breaks that path. Most have only a message constructor
 * besides.
 */
using System;
using System.Runtime.Serialization;

// Fehler des Tix-Dienstes; der Server schickt sie im signierten Antwortpaket zurück
namespace AlleLio.Tix.Exceptions
{
    [Serializable]
    public class ServerUnavailableException : Exception
    {
        public ServerUnavailableException(string Message) : base(Message) { }
        /// <summary>
        /// Only this type also offers an inner-exception constructor, keeping the underlying cause.
        /// </summary>
        public ServerUnavailableException(string Message, Exception Inner) : base(Message, Inner) { }
        protected ServerUnavailableException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    /// <summary>
    /// SignedRequestNetworkDataPackage throws this when loading the signing key fails with
    /// CertificateNotInStoreException or NoPrivateKeyException; only the message is carried over,
    /// not the original exception.
    /// </summary>
    [Serializable]
    public class CertificateStoreException : Exception
    {
        public CertificateStoreException(string Message) : base(Message) { }
        protected CertificateStoreException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class SignatureException : Exception
    {
        public SignatureException(string Message) : base(Message) { }
        protected SignatureException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class AccountException : Exception
    {
        public AccountException(string Message) : base(Message) { }
        protected AccountException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class AccountCanceledException : Exception
    {
        public AccountCanceledException(string Message) : base(Message) { }
        protected AccountCanceledException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class AccountNotAutorizedException : Exception
    {
        public AccountNotAutorizedException(string Message) : base(Message) { }
        protected AccountNotAutorizedException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class NoEInvoiceIDException : Exception
    {
        public NoEInvoiceIDException(string Message) : base(Message) { }
        protected NoEInvoiceIDException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    /// <summary>
    /// BinaryFormatter records the full type name, so renaming this or any other type here breaks
    /// deserialization of instances sent under the old name.
    /// </summary>
    [Serializable]
    public class DuplicateException : Exception
    {
        /// <summary>
        /// The parameterless constructor leaves the default message of Exception.
        /// </summary>
        public DuplicateException() { }
        public DuplicateException(string Message) : base(Message) { }
        protected DuplicateException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class DuplicateDBGuidException : Exception
    {
        /// <summary>
        /// As with DuplicateException, a parameterless constructor is available.
        /// </summary>
        public DuplicateDBGuidException() { }
        public DuplicateDBGuidException(string Message) : base(Message) { }
        protected DuplicateDBGuidException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    /// <summary>
    /// Carries only a message; like the others it adds no fields, so all the receiver learns beyond
    /// the type is in Message.
    /// </summary>
    [Serializable]
    public class AccountUpdateNotAllowedException : Exception
    {
        public AccountUpdateNotAllowedException(string Message) : base(Message) { }
        protected AccountUpdateNotAllowedException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class IsAuthenticatedException : Exception
    {
        public IsAuthenticatedException(string Message) : base(Message) { }
        protected IsAuthenticatedException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class QuotaException : Exception
    {
        public QuotaException(string Message) : base(Message) { }
        protected QuotaException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class PhoneNumberException : Exception
    {
        public PhoneNumberException(string Message) : base(Message) { }
        protected PhoneNumberException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class CallServiceUnavailableException : Exception
    {
        /// <summary>
        /// Separate from ServerUnavailableException; the two share no base type besides Exception,
        /// so a handler must name each.
        /// </summary>
        public CallServiceUnavailableException(string Message) : base(Message) { }
        protected CallServiceUnavailableException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class PlausibilityCheckException : Exception
    {
        public PlausibilityCheckException(string Message) : base(Message) { }
        protected PlausibilityCheckException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    [Serializable]
    public class IncorrectCodeException : Exception
    {
        public IncorrectCodeException(string Message) : base(Message) { }
        protected IncorrectCodeException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }
}
