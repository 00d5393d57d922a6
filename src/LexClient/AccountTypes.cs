/*
 * Plain data shapes for the account client: account master data with its status, and request and
 * response types for account creation, data and bookings queries, letter prices, product version
 * expiry and EPC QR giro codes. Most are marked [Serializable]; AccountCreateRequest, the two giro
 * code types and CertificateAndKey are not.
 */
using System;

namespace AlleLio.LexClient
{
    [Serializable]
    public struct AccountStatus
    {
        /// <summary>
        /// Both flags are plain fields; the LexAccount wire type declares them in the opposite
        /// order, Revoked then Authenticated.
        /// </summary>
        public bool Authenticated;
        public bool Revoked;
    }

    [Serializable]
    public struct AccountData
    {
        public string Salutation;
        public string Title;
        public string Name;
        public string FirstName;
        public string Company;
        public string CompanyAddition;
        public string Street;
        public string Housenumber;
        public string PostalCode;
        public string City;
        public string Country;
        public string Phone1;
        public string Phone2;
        public string Fax;
        public string Email;
        public string BankAccountHolder;
        public string BankAccountNumber;
        public string BankName;
        public string BankNumber;
        public string IBAN;
        public string BIC;
        public string LexCustomerID;
        public string ServicePassword;
    }

    [Serializable]
    public struct AccountGetDataResponse
    {
        /// <summary>
        /// Combines master data, status and the free signature counters in one answer of
        /// AccountGetData.
        /// </summary>
        public AccountData AccountData;
        public AccountStatus AccountStatus;
        public int FreeSignaturesTotal;
        public int FreeSignaturesUsed;
    }

    public class AccountCreateRequest
    {
        public AccountData AccountData;
        public string AccountID;
        public Guid DatabaseGuid;
        public string TallatixKey;
        public string Product;
        /// <summary>DER-encoded account certificate (CertificateAndKey.Certificate)</summary>
        public byte[] Certificate;
    }

    /// <summary>
    /// Carries no fields; it only gives AccountGetData its parameter type, and the empty bookings
    /// request below does the same for AccountGetBookings.
    /// </summary>
    [Serializable]
    public class AccountGetDataRequest
    {
    }

    [Serializable]
    public class AccountGetBookingsRequest
    {
    }

    [Serializable]
    public class GetNewLetterPriceRequest
    {
        /// <summary>
        /// Page count of the letter whose price is asked; the answer is one price in EUR.
        /// </summary>
        public int Pages;
    }

    [Serializable]
    public class GetNewLetterPriceResponse
    {
        /// <summary>Price of one letter in EUR</summary>
        public decimal Price;
    }

    [Serializable]
    public class GetProductVersionExpirationRequest
    {
        public string Product;
        public string Version;
    }

    public class GetGiroCodeRequest
    {
        public string AddressedTo;
        public string BIC;
        public string IBAN;
        public string Currency;
        /// <summary>
        /// Amount is decimal, like the letter price, so cent values are held without binary
        /// rounding.
        /// </summary>
        public decimal Amount;
        /// <summary>Structured creditor reference (EPC field 10)</summary>
        public string Reference;
        /// <summary>Remittance text, "Verwendungszweck" (EPC field 11)</summary>
        public string Purpose;
        public string Information;
        /// <summary>EPC character set, 1 = UTF-8</summary>
        public int CodeSet;
    }

    public class GetGiroCodeResponse
    {
        public bool CodeSuccessfullyCreated;
        /// <summary>PNG image of the EPC QR code</summary>
        public byte[] EPCCode;
        public string ErrorMessage;
    }

    public class CertificateAndKey
    {
        /// <summary>
        /// DER certificate bytes; AccountCreateRequest.Certificate takes this value, while PKCS12
        /// holds the certificate together with its key.
        /// </summary>
        public byte[] Certificate;
        public byte[] PKCS12;
    }
}
