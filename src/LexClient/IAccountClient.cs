/*
 * Contract for the account service client: AccountInit overloads take one or two URLs and,
 * optionally, account ID, certificate and PKCS#12 bytes; the other methods map the request types
 * of AccountTypes to service answers.
 */
using System;

namespace AlleLio.LexClient
{
    public interface IAccountClient
    {
        string Proxy { get; set; }
        void AccountInit(string URL);
        void AccountInit(string URL, string URL2);
        void AccountInit(string URL, string AccountID, byte[] AccountCertificate);
        void AccountInit(string URL, string AccountID, byte[] AccountCertificate, byte[] pkcs12);
        void AccountInit(string URL, string URL2, string AccountID, byte[] AccountCertificate);
        void AccountInit(string URL, string URL2, string AccountID, byte[] AccountCertificate, byte[] pkcs12);
        /// <summary>
        /// Returns the DER certificate and PKCS#12 pair; the Certificate part is what
        /// AccountCreateRequest.Certificate expects.
        /// </summary>
        CertificateAndKey CreateCertificate(string Name, string FirstName, string Password);
        void InstallCertificate(string PKCS12Filename, string PKCS12Password, bool StorageFlag);
        AccountStatus AccountCreate(AccountCreateRequest AccountCreateRequest);
        AccountGetDataResponse AccountGetData(AccountGetDataRequest AccountGetDataRequest);
        AccountBookings AccountGetBookings(AccountGetBookingsRequest AccountGetBookingsRequest);
        void AccountUpdate(AccountData AccountData);
        AccountStatus AccountCancel();
        void AccountAuthenticationCall(string Phonenumber);
        void AccountActivate(string Activationcode);
        GetNewLetterPriceResponse GetLetterPrice(GetNewLetterPriceRequest LetterPriceRequest);
        GetGiroCodeResponse GetGiroCode(GetGiroCodeRequest giroCodeRequest);
        /// <summary>
        /// Answers a plain point in time rather than a response object, unlike the letter price and
        /// giro code calls.
        /// </summary>
        DateTime GetProductVersionExpiration(GetProductVersionExpirationRequest ProductVersionExpirationRequest);
    }
}
