using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using AlleLio.Cryptography;
using AlleLio.Tix.Exceptions;

// Paket: SEQUENCE { SEQUENCE { UTF8String AccountID, OCTET STRING Nutzdaten }, OCTET STRING Signatur [, Zertifikat] }
namespace AlleLio.Tix
{
    /// <summary>Userdata serialized and signed with the account's key: from the PKCS#12 if given, else from the store.</summary>
    public class SignedRequestNetworkDataPackage
    {
        public AsnSequence SignedData;

        public SignedRequestNetworkDataPackage(object Userdata, LoginData Login, byte[] Pkcs12, bool IncludeCertificate)
        {
            RSACryptoServiceProvider Key;
            try
            {
                Key = Pkcs12 != null ? XiSigner.KeyFromPkcs12(Pkcs12) : XiSigner.KeyFromStore(Login.AccountCertificate);
            }
            catch (Exception E) when (E is CertificateNotInStoreException || E is NoPrivateKeyException)
            {
                throw new CertificateStoreException(E.Message);
            }

            MemoryStream Content = new MemoryStream();
            new BinaryFormatter().Serialize(Content, Userdata);

            AsnSequence Data = new AsnSequence(new AsnUtf8String(Login.AccountID), new AsnOctetString(Content.ToArray()));
            SignedData = new AsnSequence(Data, new AsnOctetString(XiSigner.Sign(Data.Binary, Key)));
            if (IncludeCertificate)
            {
                SignedData.ChildNodes.Add(TLVNode.Create(Login.AccountCertificate.Binary));
            }
        }
    }

    /// <summary>Checks the signature of a package and hands on its userdata; an exception sent back is thrown.</summary>
    public class ValidatedResponseNetworkDataPackage
    {
        public string AccountID;
        public object Userdata;

        public ValidatedResponseNetworkDataPackage(byte[] Binary) : this(Binary, null)
        {
        }

        // SignerOf: Zertifikat des Kontos, das signiert hat; null = das Zertifikat im Paket
        public ValidatedResponseNetworkDataPackage(byte[] Binary, Func<string, Certificate> SignerOf)
        {
            TLVNode Package = TLVNode.Create(Binary);
            TLVNode Data = Package.ChildNodes[0];
            AccountID = ((AsnUtf8String)Data.ChildNodes[0]).Text;

            Certificate Signer = SignerOf != null ? SignerOf(AccountID) : new Certificate(Package.ChildNodes[2].Binary);
            XiVerifier.VerifySignature(Data.Binary, Package.ChildNodes[1].Value, Signer);

            Userdata = new BinaryFormatter().Deserialize(new MemoryStream(Data.ChildNodes[1].Value));
            if (Userdata is Exception)
            {
                throw (Exception)Userdata;
            }
        }
    }
}
