/*
 * Client side of an account web service: it builds a self-signed RSA certificate and
 * password-protected PKCS#12 bytes locally, imports PKCS#12 files into the current user's
 * certificate store, and sends account requests to the server. An AccountInit overload has to run
 * first; it sets the URLs and, for signed calls, the account ID, certificate and PKCS#12 bytes
 * that the Login property and the request packages read later. Each public service method calls a
 * private ...Single method. Failures of a type listed in its catch blocks are rethrown at once;
 * any other failure is handed to SwitchUrl, and the Single method is called exactly once more.
 * Most Single methods sign their payload with SignedRequestNetworkDataPackage and unwrap the reply
 * with ValidatedResponseNetworkDataPackage. AccountCreate and GetGiroCode instead copy fields into
 * the generated service types and send them unsigned.
 */
using System;
using AlleLio.Tix;
using AlleLio.Tix.Exceptions;
using AlleLio.Cryptography;
using AlleLio.Cryptography.X509;
using System.Security.Cryptography;  

using System.Runtime.CompilerServices;

using System.Security.Cryptography.X509Certificates;
using System.IO;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using AlleLio.LexClient.XiLexAccount;
using KeyException = AlleLio.Cryptography.KeyException;

namespace AlleLio.LexClient
{
    /// <summary>
    /// Access-class to create, update and delete accounts. 
    /// </summary>
    /// <remarks>
    /// These methods have to be called direct, because these methods handle authentication, too.
    /// </remarks>
    public class AccountClient : XiServiceClient, IAccountClient
    {
        /// <summary>
        /// Account ID
        /// </summary>
        private String i_AccountID;

        /// <summary>
        /// Parsed form of the certificate bytes given to the longer AccountInit overloads. Login
        /// copies it into every signed request, so it stays null when only a URL-only overload has
        /// been called.
        /// </summary>
        private Certificate i_AccountCertificate;

        /// <summary>
        /// Raw PKCS#12 bytes handed unchanged to each SignedRequestNetworkDataPackage. The
        /// four-argument overloads store null here.
        /// </summary>
        private byte[] i_Pkcs12;
        /// <summary>
        /// Proxy address read by every ...Single method when it builds a new System.Net.WebProxy,
        /// so a change takes effect on the next call; nothing caches the proxy object.
        /// </summary>
        private String i_Proxy;

        /// <summary>
        /// The static constructor does not assign this public static field, so it keeps its default
        /// unless it is set from outside the class.
        /// </summary>
        public static Exception DummyExceptionAccountCreate;

        public AccountClient()
            : base()
        {
        }

        /// <summary>
        /// Init the main webservice and the alternate webservice
        /// </summary>
        /// <param name="URL"></param>
        /// <remarks>
        /// This method is not authenticatable.
        /// </remarks>
        public void AccountInit(String URL)
        {
            // An empty second URL is passed when only one endpoint is known. The ...Single methods
            // later read i_CurrentURL from the base class for every request.
            SetUrl(URL, "");

            // The signer is initialized again on every AccountInit overload, after the URLs are
            // set, as well as once in the static constructor.
            XiSigner.Initialize(true);
        }

        public void AccountInit(String URL, String URL2)
        {
            // Both endpoints are handed to the base class; SwitchUrl is later given the failure
            // whenever a first attempt fails with an exception that is not rethrown.
            SetUrl(URL, URL2);

            XiSigner.Initialize(true);
        }


        public void AccountInit(String URL, String AccountID, byte[] AccountCertificate)
        {
            // Delegates with a null PKCS#12, so the signed requests receive null as their key
            // material.
            AccountInit(URL, AccountID, AccountCertificate, null);
        }

        public void AccountInit(String URL, String AccountID, byte[] AccountCertificate, byte[] pkcs12)
        {
            SetUrl(URL, "");

            // The account ID and PKCS#12 bytes are stored before the certificate is parsed. If
            // parsing throws, they remain set while i_AccountCertificate keeps its previous value.
            this.i_AccountID = AccountID;

            this.i_Pkcs12 = pkcs12;
            try
            {
                this.i_AccountCertificate = new Certificate(AccountCertificate);
            }
            catch (Exception E)
            {
                // Any parser failure is rewrapped as a plain Exception with the original as
                // InnerException, so callers cannot catch the parser's own exception type
                // directly.
                throw new Exception("Could not parse certificate.", E);
            }

            XiSigner.Initialize(true);
        }

        public void AccountInit(String URL, String URL2, String AccountID, byte[] AccountCertificate)
        {
            // Same as the single-URL form, but with a fallback URL and a null PKCS#12.
            AccountInit(URL, URL2, AccountID, AccountCertificate, null);
        }

        public void AccountInit(String URL, String URL2, String AccountID, byte[] AccountCertificate, byte[] pkcs12)
        {
            SetUrl(URL, URL2);

            // As in the single-URL overload, these fields change before the certificate parse that
            // can still throw.
            this.i_AccountID = AccountID;

            this.i_Pkcs12 = pkcs12;
            try
            {
                this.i_AccountCertificate = new Certificate(AccountCertificate);
            }
            catch (Exception E)
            {
                throw new Exception("Could not parse certificate.", E);
            }

            XiSigner.Initialize(true);
        }


        /// <summary>
        /// Internal structure of login for authentication
        /// </summary>
        private LoginData Login
        {
            get
            {
                // A new LoginData is built on each read from the current fields, so the next
                // request reflects a later AccountInit without any other bookkeeping. If no
                // certificate overload has run, both members are null.
                LoginData login = new LoginData();

                login.AccountCertificate = i_AccountCertificate;
                login.AccountID = i_AccountID;

                return login;
            }
        }

        public String Proxy
        {
            get
            {
                // The proxy is only stored here; it is applied when each request creates its
                // service object.
                return this.i_Proxy;
            }
            set
            {
                this.i_Proxy = value;
            }
        }

        /// <summary>
        /// Public static sample values, filled once by the static constructor below.
        /// </summary>
        public static AccountGetDataResponse DummyAccountGetDataResponse;

        public static Exception DummyExceptionAccountGetData;

        public static AccountBookings DummyAccountGetBookings;

        public static Exception DummyExceptionAccountGetBookings;

        public static Exception DummyExceptionAccountUpdate;

        public static AccountStatus DummyAccountStatus;

        public static Exception DummyExceptionAccountCancel;

        static AccountClient()
        {
            // The static constructor runs once per process before the class is first used. It
            // fills the sample status, the account data response with fixed field values, and the
            // booking table.
            DummyAccountStatus.Authenticated = false;
            DummyAccountStatus.Revoked = false;
            DummyAccountGetDataResponse.AccountData.BankAccountHolder = "Mustermann";
            DummyAccountGetDataResponse.AccountData.BankAccountNumber = "253343";
            DummyAccountGetDataResponse.AccountData.BankName = "HypoVereinsbank";
            DummyAccountGetDataResponse.AccountData.BankNumber = "703 33 22";
            DummyAccountGetDataResponse.AccountData.PostalCode = "82042";
            DummyAccountGetDataResponse.AccountData.City = "Freiburg";
            DummyAccountGetDataResponse.AccountData.Company = "Tallatix";
            DummyAccountGetDataResponse.AccountData.CompanyAddition = "TallatixAddon";
            DummyAccountGetDataResponse.AccountData.Country = "DE";
            DummyAccountGetDataResponse.AccountData.Email = "hans.mustermann@tallatix.example";
            DummyAccountGetDataResponse.AccountData.Fax = "2324 234 23";
            DummyAccountGetDataResponse.AccountData.FirstName = "Hans";
            DummyAccountGetDataResponse.AccountData.Housenumber = "83";
            DummyAccountGetDataResponse.AccountData.LexCustomerID = "SAP 2433243";
            DummyAccountGetDataResponse.AccountData.Name = "Mustermann";
            DummyAccountGetDataResponse.AccountData.Phone1 = "2324 2442 34";
            DummyAccountGetDataResponse.AccountData.Phone2 = "0170 / 12345 67";
            DummyAccountGetDataResponse.AccountData.Phone2 = "4523";
            DummyAccountGetDataResponse.AccountData.ServicePassword = "HELPME";
            DummyAccountGetDataResponse.AccountData.Street = "Fürstenriederstraße";
            DummyAccountGetDataResponse.AccountData.Title = "Dipl. Ing.";
            DummyAccountGetDataResponse.AccountData.IBAN = "DE110123456789";
            DummyAccountGetDataResponse.AccountData.BIC = "XITEST";
            DummyAccountGetDataResponse.AccountData.Salutation = "Herr";
            DummyAccountGetDataResponse.AccountStatus.Authenticated = false;
            DummyAccountGetDataResponse.AccountStatus.Revoked = false;
            // Sample signature counters: 142 total, of which 24 are used.
            DummyAccountGetDataResponse.FreeSignaturesTotal = 142;
            DummyAccountGetDataResponse.FreeSignaturesUsed = 24;
            // The typed data set is created first. Each row comes from NewBookingsRow, is filled,
            // and only belongs to the Bookings table after AddBookingsRow.
            DummyAccountGetBookings = new AccountBookings();
            AccountBookings.BookingsRow newRow = DummyAccountGetBookings.Bookings.NewBookingsRow();
            newRow.Client = "Musterhandel";
            // The GUIDs and the current local time make the two sample rows differ on every run of
            // the process.
            newRow.ClientGuid = Guid.NewGuid();
            newRow.DeliveryType = 2;
            newRow.EInvoiceGuid = Guid.NewGuid();
            newRow.IP = "203.0.113.22";
            newRow.Time = DateTime.Now;
            newRow.Version = "2006";
            newRow.PDFAttachmentName = "Re5223-33";
            DummyAccountGetBookings.Bookings.AddBookingsRow(newRow);
            newRow = DummyAccountGetBookings.Bookings.NewBookingsRow();
            newRow.Client = "Müller";
            newRow.ClientGuid = Guid.NewGuid();
            newRow.DeliveryType = 1;
            newRow.EInvoiceGuid = Guid.NewGuid();
            newRow.IP = "203.0.113.23";
            newRow.Time = DateTime.Now;
            newRow.Version = "2007";
            newRow.PDFAttachmentName = "Re15";
            DummyAccountGetBookings.Bookings.AddBookingsRow(newRow);
            // Runs the signer initialization even if no AccountInit overload is ever called.
            XiSigner.Initialize(true);
        }

        /// <summary>
        /// Create a certificate with a private key and a public key.
        /// </summary>
        /// <returns>Certificate and keys.</returns>
        /// <remarks>
        /// This method is not authenticatable.
        /// </remarks>
        public CertificateAndKey CreateCertificate(String Name, String FirstName, String Password)
        {
            // The order matters. The one generated RSA key feeds both the self-signed certificate
            // and the PKCS#12 store, so the store pairs the certificate with the private key that
            // signed it.
            CertificateAndKey Rc = new CertificateAndKey();

            // ExportParameters(true) includes the private parts (D, P, Q, DP, DQ, InverseQ) that
            // both signing and the PKCS#12 entry need. With false, only Modulus and Exponent would
            // be exported.
            RSAParameters RSAKey = (new System.Security.Cryptography.RSACryptoServiceProvider(2048)).ExportParameters(true);

            Certificate TixCertificate = GenerateTixCertificate(Name, FirstName, RSAKey);

            Pkcs12Store PKCS12 = GeneratePKCS12(TixCertificate, RSAKey);

            // DER bytes of the self-signed certificate, returned alongside the PKCS#12 bytes.
            Rc.Certificate = TixCertificate.Binary;
            
            MemoryStream Stream = new MemoryStream();

            // Password.ToCharArray throws NullReferenceException for a null password. The store is
            // written under that password, with a fresh SecureRandom supplying the randomness for
            // its encryption.
            PKCS12.Save(Stream, Password.ToCharArray(), new SecureRandom());

            Rc.PKCS12 = new byte[Stream.Length];

            // Save leaves the stream positioned at its end. Without this rewind, Read would return
            // 0 bytes and leave Rc.PKCS12 filled with zeros.
            Stream.Position = 0;

            // A MemoryStream returns all requested bytes in one Read, so a single call copies the
            // whole PKCS#12 encoding.
            Stream.Read(Rc.PKCS12, 0, (int)Stream.Length);

            return Rc;
        }

        /// <summary>
        /// Installs a certificate with a private key to the key pair storage (Only on Windows platforms).
        /// </summary>
        /// <param name="PKCS12Filename">File with private key and certificate in the PKCS#12 format</param>
        /// <param name="PKCS12Password">Password which protects the file.</param>
        /// <param name="StorageFlag">Flag, which determines whether the key is user protected (true) or stored in the default key set (false).</param>
        /// <remarks>
        /// This method is not authenticatable.
        /// </remarks>
        public void InstallCertificate(String PKCS12Filename, String PKCS12Password, Boolean StorageFlag)
        {
            // Flag für Benutzerschutz
            X509KeyStorageFlags Flags;
            
            // true selects UserProtected, under which Windows notifies the user when the key is
            // accessed. false keeps the default key set.
            if (StorageFlag)
            {
                Flags = X509KeyStorageFlags.UserProtected;
            }
            else
            {
                Flags = X509KeyStorageFlags.DefaultKeySet;
            }

            // Zertifikat installieren
            CertificateStore.ImportInStore(StoreLocation.CurrentUser, StoreName.My, PKCS12Filename,
                PKCS12Password, Flags);
        }

        /// <summary>
        /// Creates a PKCS12 object
        /// </summary>
        /// <param name="l_TemplateCertificate"></param>
        /// <param name="l_KeyParms"></param>
        /// <returns></returns>
        private Pkcs12Store GeneratePKCS12(Certificate l_TemplateCertificate, RSAParameters l_KeyParms)
        {

            // Sign argument 1 reads each unsigned big-endian array from RSAParameters as a
            // positive magnitude. Without it, a modulus whose top bit is set would come out
            // negative.
            BigInteger RsaD = new BigInteger(1, l_KeyParms.D);
            BigInteger RsaQ = new BigInteger(1, l_KeyParms.Q);
            BigInteger RsaP = new BigInteger(1, l_KeyParms.P);
            BigInteger RsaDP = new BigInteger(1, l_KeyParms.DP);
            BigInteger RsaDQ = new BigInteger(1, l_KeyParms.DQ);
            BigInteger RsaQInv = new BigInteger(1, l_KeyParms.InverseQ);
            BigInteger RsaE = new BigInteger(1, l_KeyParms.Exponent);
            BigInteger RsaN = new BigInteger(1, l_KeyParms.Modulus);

            // Die Parameter des X.509 Zertifikats holen
            X509CertificateParser X509Parser = new X509CertificateParser();
            // The certificate is parsed again as a BouncyCastle object, because the PKCS#12 store
            // only accepts that type.
            Org.BouncyCastle.X509.X509Certificate PublicKeyCertificate = X509Parser.ReadCertificate(l_TemplateCertificate.Binary);
            AsymmetricKeyParameter publicKey = PublicKeyCertificate.GetPublicKey();
            // BouncyCastle's Verify throws if the signature does not match the certificate's own
            // public key. A certificate with a bad self-signature therefore never reaches the
            // store, and CreateCertificate fails with that exception.
            PublicKeyCertificate.Verify(publicKey);

            X509CertificateEntry CertificateEntry = new X509CertificateEntry(PublicKeyCertificate);

            // The CRT form carries N, E, D, P, Q, DP, DQ and the inverse of Q, so the stored key
            // is complete and not just N and D.
            AsymmetricKeyEntry AsymKeyEntry = new AsymmetricKeyEntry(new RsaPrivateCrtKeyParameters(RsaN, RsaE, RsaD, RsaP, RsaQ, RsaDP, RsaDQ, RsaQInv));

            Pkcs12Store Store = new Pkcs12StoreBuilder().Build();
            // The key entry gets a chain of exactly one certificate, the self-signed one.
            Store.SetKeyEntry("", AsymKeyEntry, new X509CertificateEntry[] { CertificateEntry });

            return Store;
        }

        /// <summary>
        /// Create a X509 certificate with a given RSA key.
        /// </summary>
        /// <param name="l_KeyParms"></param>
        /// <returns></returns>
        private Certificate GenerateTixCertificate(String Name, String FirstName, RSAParameters l_KeyParms)
        {
            // Builds the certificate by hand. It sets validity, serial and names, encodes the RSA
            // public key, adds the extensions, signs the unsigned certificate bytes with raw RSA
            // and the private exponent, and then opens the signature again with the public key.
            Certificate TixCertificate = new Certificate();

            BigInteger RsaD = new BigInteger(1, l_KeyParms.D);
            BigInteger RsaE = new BigInteger(1, l_KeyParms.Exponent);
            BigInteger RsaN = new BigInteger(1, l_KeyParms.Modulus);

            TixCertificate.ValidNotBefore = DateTime.Now;
            // Validity runs from the current local time for 3 * 365 + (21 * 2 + 1.7) = 1095 + 43.7
            // = 1138.7 days, added as ticks.
            TixCertificate.ValidNotAfter = new DateTime(DateTime.Now.Ticks + TimeSpan.FromDays((3 * 365) + (21 * 2 + 1.7)).Ticks);
            // Every generated certificate gets serial number 1.
            TixCertificate.SerialNumber = new AsnInteger(1);

            X509Name Subject = new X509Name();

            // The attributes are first added by OID; the CommonName, OrganizationName and
            // CountryName accessors below then return those entries so their values can be filled.
            Subject.AddAttribute("2.5.4.3"); // CN;
            Subject.AddAttribute("2.5.4.10"); // O
            Subject.AddAttribute("2.5.4.6"); // C

            AttributeTypeAndDistinguishedValue CommonName = Subject.CommonName;
            AttributeTypeAndDistinguishedValue OrganizationName = Subject.OrganizationName;
            AttributeTypeAndDistinguishedValue CountryName = Subject.CountryName;

            // The CN is Name, a space, then FirstName. For example, Name "A" and FirstName "B"
            // give "A B".
            CommonName.DistinguishedValue = new AsnUtf8String(Name + " " + FirstName);
            OrganizationName.DistinguishedValue = new AsnUtf8String("Tallatix-Kunde");
            CountryName.DistinguishedValue = new AsnGeneralString("DE");

            TixCertificate.SubjectName = Subject;
            // Subject and issuer are the same name object, which makes the certificate
            // self-issued; it is signed below with its own key.
            TixCertificate.IssuerName = Subject;

            // The private parameters hold only N and D, which is all that the raw modular
            // exponentiation below uses.
            RsaKeyParameters PrivateKeyRsaParam = new RsaKeyParameters(true, RsaN, RsaD);
            RsaKeyParameters PublicKeyRsaParam = new RsaKeyParameters(false, RsaN, RsaE);

            AsnInteger KeyBlobModulus = new AsnInteger(0);
            AsnInteger KeyBlobExp = new AsnInteger(0);

            // BouncyCastle's ToByteArray yields two's-complement big-endian bytes and prepends a
            // zero when the top bit is set. This keeps the ASN.1 INTEGERs positive.
            KeyBlobModulus.Value = PublicKeyRsaParam.Modulus.ToByteArray();
            KeyBlobExp.Value = PublicKeyRsaParam.Exponent.ToByteArray();

            // SEQUENCE { modulus, publicExponent } is the RSAPublicKey structure that X.509
            // carries inside the subjectPublicKey BIT STRING.
            AsnSequence KeyInfo = new AsnSequence(KeyBlobModulus, KeyBlobExp);

            // The first content byte of a DER BIT STRING counts the unused bits in the last byte.
            // A leading 0 declares that every bit is used.
            byte[] KeyBlobWithLeadingZero = new byte[KeyInfo.Binary.Length + 1];
            KeyBlobWithLeadingZero[0] = 0;
            KeyInfo.Binary.CopyTo(KeyBlobWithLeadingZero, 1);

            // Child 1 of SubjectPublicKeyInfo is the BIT STRING that follows the algorithm
            // identifier, so the encoded key replaces its value there.
            TixCertificate.SubjectPublicKeyInfo.ChildNodes[1].Value = KeyBlobWithLeadingZero;

            // Public Key Identifier
            SubjectKeyIdentifierExtension SubjectKeyIdentifierExtension = new SubjectKeyIdentifierExtension();
            // The identifier is derived from the same bytes that were placed in the public key
            // info, so it matches the key the certificate carries.
            SubjectKeyIdentifierExtension.SetPublicKey(KeyBlobWithLeadingZero, KeyIdentitierMethod.IdentifierHash);

            // Basic Constraints 
            BasicConstraintsExtension BasicConstraintsExtension = new BasicConstraintsExtension();
            // Marks the certificate as an end-entity certificate that may not act as an issuer.
            BasicConstraintsExtension.CertificateAuthority = false;

            Extensions Extensions = new Extensions(BasicConstraintsExtension, SubjectKeyIdentifierExtension);
            // The extensions belong to the unsigned certificate whose bytes are hashed below.
            // They, like every other field, must be final before the hash is computed, or the
            // signature will not match.
            TixCertificate.Extensions = Extensions;

            RsaEngine RsaAsymCipher = new RsaEngine();

            // With forEncryption false and the private parameters, ProcessBlock computes m^d mod
            // n, which is the raw RSA signing operation.
            RsaAsymCipher.Init(false, PrivateKeyRsaParam);

            AsnSequence DigestInfoSequenceAid = new AsnSequence(new AsnObjectIdentifier("1.3.14.3.2.26") // SHA-1
                    , new AsnNull());
            // DigestInfo template: the algorithm identifier plus an empty OCTET STRING. It goes to
            // ComputeHash with the certificate bytes, and the returned digest is written into the
            // OCTET STRING.
            AsnSequence DigestInfoSequence = new AsnSequence(DigestInfoSequenceAid, new AsnOctetString(new byte[0]));

            // The hash covers UnsignedCertificate.Binary, so any certificate field changed after
            // this point would invalidate the signature.
            byte[] Hash = XiVerifier.ComputeHash(TixCertificate.UnsignedCertificate.Binary, DigestInfoSequence);

            // The DigestInfo now holds the real digest, and its full DER encoding is what gets
            // padded and signed.
            DigestInfoSequence.ChildNodes[1].Value = Hash;

            Pkcs1Padding PaddingFormatter = new Pkcs1Padding(DigestInfoSequence.Binary, 255);
            PaddingFormatter.Value = DigestInfoSequence.Binary;

            // The padded DigestInfo is run through the private-key operation; the output is the
            // signature value.
            byte[] PkcsData = RsaAsymCipher.ProcessBlock(PaddingFormatter.PaddedValue, 0, 255);

            byte[] PkcsDataWithLeadingZero = new byte[PkcsData.Length + 1];

            // The same BIT STRING rule applies as for the public key: a zero unused-bits byte
            // precedes the signature bytes.
            PkcsDataWithLeadingZero[0] = 0;
            PkcsData.CopyTo(PkcsDataWithLeadingZero, 1);

            TixCertificate.CertificateSignature = new AsnBitString(PkcsDataWithLeadingZero);

            byte[] Hash2;
            // The signature is opened with the certificate's own public key, and the recovered
            // bytes are parsed as a TLV tree, which should be the DigestInfo built above.
            TLVNode SignedData = TLVNode.Create(RsaProvider.Decrypt(TixCertificate.CertificateSignature.Value, TixCertificate.SubjectPublicKeyInfo));

            // VerifyHash receives the unsigned certificate bytes together with the recovered
            // DigestInfo, so the new signature is checked before the certificate leaves this
            // method.
            XiVerifier.VerifyHash(TixCertificate.UnsignedCertificate.Binary, SignedData, out Hash2);

            return TixCertificate;
        }

        /// <summary>
        /// Create an account for a client. Usually this method should be called from the installation program.
        /// </summary>
        /// <param name="AccountCreateRequest"></param>
        /// <returns></returns>
        public AccountStatus AccountCreate(AccountCreateRequest AccountCreateRequest)
        {
            // DuplicateDBGuidException, DuplicateException and ArgumentException, which
            // AccountCreateSingle raises from the server's result code, skip the retry. Everything
            // else, including ServerUnavailableException, passes through SwitchUrl before one
            // second attempt, and a failure there propagates.
            try
            {
                return AccountCreateSingle(AccountCreateRequest);
            }
            catch (DuplicateDBGuidException Ex)
            {
                throw Ex;
            }
            catch (DuplicateException Ex)
            {
                throw Ex;
            }
            catch(ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return AccountCreateSingle(AccountCreateRequest);
            }
        }

        private AccountStatus AccountCreateSingle(AccountCreateRequest AccountCreateRequest)
        {
            // This call is not signed. A generated request is filled field by field, and the
            // certificate travels inside the request itself.
            XiLexAccount.AccountCreateRequest Rq = new XiLexAccount.AccountCreateRequest();
            XiLexAccount.AccountData Ad = new XiLexAccount.AccountData();

            Ad.BankAccountHolder = AccountCreateRequest.AccountData.BankAccountHolder;
            Ad.BankAccountNumber = AccountCreateRequest.AccountData.BankAccountNumber;
            Ad.BankName = AccountCreateRequest.AccountData.BankName;
            Ad.BankNumber = AccountCreateRequest.AccountData.BankNumber;
            Ad.City = AccountCreateRequest.AccountData.City;
            Ad.Company = AccountCreateRequest.AccountData.Company;
            Ad.CompanyAddition = AccountCreateRequest.AccountData.CompanyAddition;
            Ad.Country = AccountCreateRequest.AccountData.Country;
            Ad.Email = AccountCreateRequest.AccountData.Email;
            Ad.Fax = AccountCreateRequest.AccountData.Fax;
            Ad.FirstName = AccountCreateRequest.AccountData.FirstName;
            Ad.Housenumber = AccountCreateRequest.AccountData.Housenumber;
            Ad.LexCustomerID = AccountCreateRequest.AccountData.LexCustomerID;
            Ad.Name = AccountCreateRequest.AccountData.Name;
            Ad.Phone1 = AccountCreateRequest.AccountData.Phone1;
            Ad.Phone2 = AccountCreateRequest.AccountData.Phone2;
            Ad.PostalCode = AccountCreateRequest.AccountData.PostalCode;
            Ad.ServicePassword = AccountCreateRequest.AccountData.ServicePassword;
            Ad.Street = AccountCreateRequest.AccountData.Street;
            Ad.Title = AccountCreateRequest.AccountData.Title;
            Ad.IBAN = AccountCreateRequest.AccountData.IBAN;
            Ad.BIC = AccountCreateRequest.AccountData.BIC;
            Ad.Salutation = AccountCreateRequest.AccountData.Salutation;

            Rq.AccountData = Ad;

            // The account ID, database GUID, key, product and certificate come from the caller's
            // request rather than from the AccountInit fields, so creation works before any
            // certificate overload has run.
            Rq.AccountID = AccountCreateRequest.AccountID;
            Rq.DatabaseGuid = AccountCreateRequest.DatabaseGuid;
            Rq.TallatixKey = AccountCreateRequest.TallatixKey;
            Rq.Product = AccountCreateRequest.Product;
            Rq.Certificate = AccountCreateRequest.Certificate;

            // Verbindung aufbauen
            LexAccount LexAccountService = new LexAccount();
            // A new service object per call picks up the current URL and proxy each time,
            // including after SwitchUrl.
            LexAccountService.Url = i_CurrentURL;
            LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

            XiLexAccount.AccountCreateResponse Rs = new XiLexAccount.AccountCreateResponse();
            try
            {
                // WebService aufrufen
                Rs = LexAccountService.AccountCreate(Rq);
            }
            catch (System.Net.WebException E)
            {
                // Only WebException is mapped. ServerUnavailableException is not among
                // AccountCreate's rethrown types, so a connection failure leads to the URL switch
                // and retry.
                throw new ServerUnavailableException("Server not available.", E);
            }

            // Wenn das Konto schon existiert, Exception auslösen
            if (Rs.AccountCreateResult == XiLexAccount.AccountCreateResult.AccountExists)
            {
                throw new DuplicateException();
            }
            else if (Rs.AccountCreateResult == XiLexAccount.AccountCreateResult.DBGuidExists)
            {
                throw new DuplicateDBGuidException();
            }
            else if (Rs.AccountCreateResult == XiLexAccount.AccountCreateResult.ParameterError)
            {
                throw new ArgumentException();
            }
            else
            {
                // Only the Revoked and Authenticated flags are copied from the reply into the
                // client-side status.
                AccountStatus AccountStatus = new AccountStatus();

                AccountStatus.Revoked = Rs.AccountStatus.Revoked;
                AccountStatus.Authenticated = Rs.AccountStatus.Authenticated;

                return AccountStatus;
            }
        }

        /// <summary>
        /// Fetch private account data from the server
        /// </summary>
        /// <param name="AccountGetDataRequest"></param>
        /// <returns>AccountGetDataResponse</returns>
        public AccountGetDataResponse AccountGetData(AccountGetDataRequest AccountGetDataRequest)
        {
            // Certificate store, signature, account and argument errors are rethrown at once. Any
            // other failure switches URLs and retries once.
            try
            {
                return AccountGetDataSingle(AccountGetDataRequest);
            }
            catch(CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch(Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch(Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return AccountGetDataSingle(AccountGetDataRequest);
            }
        }

        private AccountGetDataResponse AccountGetDataSingle(AccountGetDataRequest AccountGetDataRequest)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The request object is signed together with the login data and the PKCS#12 bytes
                // from AccountInit. The trailing false is the same in every signed call of this
                // class.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(AccountGetDataRequest, this.Login, i_Pkcs12, false);

                // The service exchanges raw bytes. The reply is wrapped in
                // ValidatedResponseNetworkDataPackage before its Userdata is read.
                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage((LexAccountService.AccountGetData(ParameterBlock.SignedData.Binary)));

                // If Userdata holds another type, the cast throws InvalidCastException, which is
                // not rethrown and so triggers the URL switch and retry.
                return (AccountGetDataResponse)(ResultBlock).Userdata;
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                // A WebException becomes ServerUnavailableException, which the public method does
                // not rethrow, so it leads to the retry.
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                // A KeyException raised in this block becomes SignatureException, which the public
                // method rethrows without switching URLs.
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Fetch a list of bookings from the server
        /// </summary>
        /// <param name="AccountGetBookingsRequest"></param>
        /// <returns></returns>
        public AccountBookings AccountGetBookings(AccountGetBookingsRequest AccountGetBookingsRequest)
        {
            // Same rethrow list and single retry as AccountGetData.
            try
            {
                return AccountGetBookingsSingle(AccountGetBookingsRequest);
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return AccountGetBookingsSingle(AccountGetBookingsRequest);
            }
        }

        private AccountBookings AccountGetBookingsSingle(AccountGetBookingsRequest AccountGetBookingsRequest)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The bookings request is signed with the same login data and PKCS#12 bytes as
                // every other signed call.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(AccountGetBookingsRequest, this.Login, i_Pkcs12, false);

                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage((LexAccountService.AccountBookings(ParameterBlock.SignedData.Binary)));

                // The validated Userdata is returned as the typed booking data set.
                return (AccountBookings)(ResultBlock).Userdata;
            }
            catch (System.Net.WebException E)
            {
                // Only WebException and KeyException are mapped here; other exceptions reach the
                // public method unchanged.
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Update private accountdata. 
        /// </summary>
        /// <param name="AccountData"></param>
        /// <remarks>
        /// Please note that account id may never be changed.
        /// </remarks>
        public void AccountUpdate(AccountData AccountData)
        {
            // The rethrow list adds AccountUpdateNotAllowedException to the common signature,
            // account and argument errors.
            try
            {
                AccountUpdateSingle(AccountData);
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch(AccountUpdateNotAllowedException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                AccountUpdateSingle(AccountData);
            }
        }

        private void AccountUpdateSingle( AccountData AccountData)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The AccountData object itself is the signed payload.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(AccountData, this.Login, i_Pkcs12, false);

                // WebService aufrufen
                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage((LexAccountService.AccountUpdate(ParameterBlock.SignedData.Binary)));
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Cancel private account data. 
        /// </summary>
        /// <returns></returns>
        public AccountStatus AccountCancel()
        {
            // ArgumentException is not in this list, so it leads to a URL switch and retry here,
            // unlike in the other signed calls.
            try
            {
                return AccountCancelSingle();
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return AccountCancelSingle();
            }
        }

        private AccountStatus AccountCancelSingle()
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // Leerer Nutzdatenblock

                // Parameterblock zurechtschneiden
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(new byte(), Login, i_Pkcs12, false);

                // WebService aufrufen
                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage((LexAccountService.AccountCancel(ParameterBlock.SignedData.Binary)));

                // The reply's Userdata is the account status after cancelling.
                return (AccountStatus)ResultBlock.Userdata;
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Fordert den Server auf, einen Authentifizierungsanruf bei der übergebenen Telefonnummer auszulösen
        /// </summary>
        /// <param name="Phonenumber">Telefonnummer, bei der ein Anruf ausgelöst werden soll</param>
        public void AccountAuthenticationCall(String Phonenumber)
        {
            // The longest rethrow list. Phone-call outcomes such as quota, phone number, call
            // service, cancelled account and plausibility errors skip the retry, along with the
            // common certificate, signature, account and argument errors.
            try
            {
                AccountAuthenticationCallSingle(Phonenumber);
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (IsAuthenticatedException Ex)
            {
                throw Ex;
            }
            catch (QuotaException Ex)
            {
                throw Ex;
            }
            catch (PhoneNumberException Ex)
            {
                throw Ex;
            }
            catch (CallServiceUnavailableException Ex)
            {
                throw Ex;
            }
            catch (AccountCanceledException Ex)
            {
                throw Ex;
            }
            catch (PlausibilityCheckException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                AccountAuthenticationCallSingle(Phonenumber);
            }

        }

        private void AccountAuthenticationCallSingle(String Phonenumber)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The phone number string itself is the signed payload.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(Phonenumber, this.Login, i_Pkcs12, false);

                // The reply is only validated; success is the absence of an exception.
                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage((LexAccountService.AccountAuthenticationCall(ParameterBlock.SignedData.Binary)));
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Schaltet ein authentifizierungspflichtigen Dienst (Briefversand) aktiv
        /// </summary>
        /// <param name="Activationcode">Aktivierungscode, der bei einem Anruf vom Verfahren gesprochen wurde</param>
        public void AccountActivate(String Activationcode)
        {
            // Same rethrow list as the authentication call, except that IncorrectCodeException
            // takes the place of PlausibilityCheckException.
            try
            {
                AccountActivateSingle(Activationcode);
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (IsAuthenticatedException Ex)
            {
                throw Ex;
            }
            catch (QuotaException Ex)
            {
                throw Ex;
            }
            catch (PhoneNumberException Ex)
            {
                throw Ex;
            }
            catch (CallServiceUnavailableException Ex)
            {
                throw Ex;
            }
            catch (AccountCanceledException Ex)
            {
                throw Ex;
            }
            catch (IncorrectCodeException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                AccountActivateSingle(Activationcode);
            }
        }

        private void AccountActivateSingle(String Activationcode)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The activation code string is the signed payload, and the reply is validated but
                // not read.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(Activationcode, this.Login, i_Pkcs12, false);

                // WebService aufrufen
                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage((LexAccountService.AccountActivate(ParameterBlock.SignedData.Binary)));
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Get the letter price for one delivery ticket
        /// </summary>
        /// <param name="LetterPriceRequest"></param>
        /// <returns></returns>
        public GetNewLetterPriceResponse GetLetterPrice(GetNewLetterPriceRequest LetterPriceRequest)
        {
            // The common rethrow list applies. The private method it calls uses a different name
            // from this public one.
            try
            {
                return PriceGetLetterPriceSingle(LetterPriceRequest);
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return PriceGetLetterPriceSingle(LetterPriceRequest);
            }
        }

        private GetNewLetterPriceResponse PriceGetLetterPriceSingle(GetNewLetterPriceRequest LetterPriceRequest)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The letter price request is signed and sent to the service's LetterPrice
                // operation.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(LetterPriceRequest, this.Login, i_Pkcs12, false);

                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage(
                    (LexAccountService.LetterPrice(ParameterBlock.SignedData.Binary)));

                // The validated Userdata is cast to the price response type.
                return (GetNewLetterPriceResponse)(ResultBlock).Userdata;
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

        /// <summary>
        /// Get sepa giro code image
        /// </summary>
        /// <param name="giroCodeRequest"></param>
        /// <returns></returns>
        public GetGiroCodeResponse GetGiroCode(GetGiroCodeRequest giroCodeRequest)
        {
            // Only AccountException and ArgumentException skip the retry, since this path does no
            // signing and uses no certificate.
            try
            {
                return GetGiroCodeSingle(giroCodeRequest);
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return GetGiroCodeSingle(giroCodeRequest);
            }
        }

        /// <summary>
        /// Get sepa giro code image
        /// </summary>
        /// <param name="giroCodeRequest"></param>
        /// <returns></returns>
        private GetGiroCodeResponse GetGiroCodeSingle(GetGiroCodeRequest giroCodeRequest)
        {

            // Unsigned call. The caller's nine fields are copied into the generated request, and
            // three reply fields are copied back into the client type.
            LexAccount LexAccountService = new LexAccount();
            XiLexAccount.GetGiroCodeRequest req = new XiLexAccount.GetGiroCodeRequest();
            XiLexAccount.GetGiroCodeResponse res = new XiLexAccount.GetGiroCodeResponse();
            
            req.AddressedTo = giroCodeRequest.AddressedTo;
            req.BIC = giroCodeRequest.BIC;
            req.IBAN = giroCodeRequest.IBAN;
            req.Currency = giroCodeRequest.Currency;
            req.Amount = giroCodeRequest.Amount;
            req.Reference = giroCodeRequest.Reference;
            req.Purpose = giroCodeRequest.Purpose;
            req.Information = giroCodeRequest.Information;
            req.CodeSet = giroCodeRequest.CodeSet;

            try
            {
                // Only the service call and its URL and proxy setup are guarded; a WebException
                // becomes ServerUnavailableException, which leads to the retry in GetGiroCode.
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                res = LexAccountService.GetGiroCode(req);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }

            GetGiroCodeResponse Rc = new GetGiroCodeResponse();

            // The flag and error message are passed through as the server set them. An
            // unsuccessful code creation returns normally, with the flag and message as the only
            // signal.
            Rc.CodeSuccessfullyCreated = res.CodeSuccessfullyCreated;
            Rc.EPCCode = res.EPCCode;
            Rc.ErrorMessage = res.ErrorMessage;

            return Rc;
        }

        /// <summary>
        /// Get expiration date of a product version which wasn't released yet
        /// </summary>
        /// <param name="ProductVersionExpirationRequest"></param>
        /// <returns>Date of expiration</returns>
        public DateTime GetProductVersionExpiration(GetProductVersionExpirationRequest ProductVersionExpirationRequest)
        {
            // The common rethrow list applies, and any other failure switches URLs and retries
            // once.
            try
            {
                return GetProductVersionExpirationSingle(ProductVersionExpirationRequest);
            }
            catch (CertificateStoreException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.SignatureException Ex)
            {
                throw Ex;
            }
            catch (Tix.Exceptions.AccountException Ex)
            {
                throw Ex;
            }
            catch (ArgumentException Ex)
            {
                throw Ex;
            }
            catch (Exception Ex)
            {
                SwitchUrl(Ex);

                return GetProductVersionExpirationSingle(ProductVersionExpirationRequest);
            }
        }

        /// <summary>
        /// Get expiration date of a product version which wasn't released yet
        /// </summary>
        /// <param name="GetVersionRequest"></param>
        /// <returns>Date of expiration</returns>
        private DateTime GetProductVersionExpirationSingle(GetProductVersionExpirationRequest GetVersionRequest)
        {
            try
            {
                // Verbindung aufbauen
                LexAccount LexAccountService = new LexAccount();
                LexAccountService.Url = i_CurrentURL;
                LexAccountService.Proxy = new System.Net.WebProxy(i_Proxy);

                // The version request is signed with the stored login and PKCS#12 bytes.
                SignedRequestNetworkDataPackage ParameterBlock = new SignedRequestNetworkDataPackage(GetVersionRequest, this.Login, i_Pkcs12, false);

                ValidatedResponseNetworkDataPackage ResultBlock = new ValidatedResponseNetworkDataPackage(
                    (LexAccountService.ProductVersionExpiration(ParameterBlock.SignedData.Binary)));

                // Userdata must be a boxed Int64 tick count. Unboxing any other type, such as a
                // boxed Int32, throws InvalidCastException, and 0 ticks yields DateTime.MinValue.
                return new DateTime((Int64)(ResultBlock).Userdata);
            }
            catch (System.Threading.ThreadAbortException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (System.Net.WebException E)
            {
                throw new ServerUnavailableException("Server not available.", E);
            }
            catch (KeyException)
            {
                // A KeyException becomes SignatureException, which GetProductVersionExpiration
                // rethrows without a retry.
                throw new Tix.Exceptions.SignatureException("Signatur fehlerhaft.");
            }
        }

    }
}
