/*
 * Exception types of the cryptography code: KeyException for failed key, padding or signature
 * checks, and the other two for XiSigner when a certificate or private key cannot be found.
 */
using System;
using System.Runtime.Serialization;

namespace AlleLio.Cryptography
{
    [Serializable]
    public class KeyException : Exception
    {
        public KeyException(string Message) : base(Message) { }
        protected KeyException(SerializationInfo Info, StreamingContext Context) : base(Info, Context) { }
    }

    public class CertificateNotInStoreException : Exception
    {
        public CertificateNotInStoreException(string Message) : base(Message) { }
    }

    public class NoPrivateKeyException : Exception
    {
        public NoPrivateKeyException(string Message) : base(Message) { }
    }
}
