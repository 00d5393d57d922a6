/*
 * SOAP proxy for the LexAccount service and the wire types it sends. AccountCreate and GetGiroCode
 * pass typed objects; every other call passes an opaque byte array in and gets one back through
 * the private Call helper. The wire types have the same field names as those in AlleLio.LexClient
 * but are separate classes in this namespace, so a value of one cannot be passed where the other
 * is expected.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

// Web reference of the LexAccount service: SOAP proxy and the types it sends
namespace AlleLio.LexClient.XiLexAccount
{
    /// <summary>
    /// Document/literal with wrapped parameters: each argument is sent as an element named after
    /// the parameter, inside a wrapper element named after the method.
    /// </summary>
    [WebServiceBinding(Name = "LexAccountSoap", Namespace = "urn:AlleLio:LexAccount")]
    [SoapDocumentService(SoapBindingUse.Literal, SoapParameterStyle.Wrapped)]
    public class LexAccount : SoapHttpClientProtocol
    {
        [SoapDocumentMethod]
        public AccountCreateResponse AccountCreate(AccountCreateRequest request) { return (AccountCreateResponse)Invoke("AccountCreate", new object[] { request })[0]; }

        [SoapDocumentMethod]
        public GetGiroCodeResponse GetGiroCode(GetGiroCodeRequest request) { return (GetGiroCodeResponse)Invoke("GetGiroCode", new object[] { request })[0]; }

        // Signierte Aufrufe: Paket rein, signiertes Paket raus
        [SoapDocumentMethod]
        public byte[] AccountGetData(byte[] request) { return Call("AccountGetData", request); }
        [SoapDocumentMethod]
        public byte[] AccountBookings(byte[] request) { return Call("AccountBookings", request); }
        [SoapDocumentMethod]
        public byte[] AccountUpdate(byte[] request) { return Call("AccountUpdate", request); }
        [SoapDocumentMethod]
        public byte[] AccountCancel(byte[] request) { return Call("AccountCancel", request); }
        [SoapDocumentMethod]
        public byte[] AccountAuthenticationCall(byte[] request) { return Call("AccountAuthenticationCall", request); }
        [SoapDocumentMethod]
        public byte[] AccountActivate(byte[] request) { return Call("AccountActivate", request); }
        [SoapDocumentMethod]
        public byte[] LetterPrice(byte[] request) { return Call("LetterPrice", request); }
        [SoapDocumentMethod]
        public byte[] ProductVersionExpiration(byte[] request) { return Call("ProductVersionExpiration", request); }

        /// <summary>
        /// Invoke returns the results as an object array; element 0 is the method's return value,
        /// cast here to the byte array answer. The method name string must match the service
        /// operation.
        /// </summary>
        private byte[] Call(string Method, byte[] Request)
        {
            return (byte[])Invoke(Method, new object[] { Request })[0];
        }
    }

    public class AccountCreateRequest
    {
        public AccountData AccountData;
        public string AccountID, TallatixKey, Product;
        public Guid DatabaseGuid;
        public byte[] Certificate;
    }

    public class AccountData
    {
        public string Salutation, Title, Name, FirstName, Company, CompanyAddition, Street, Housenumber, PostalCode, City, Country,
            Phone1, Phone2, Fax, Email, BankAccountHolder, BankAccountNumber, BankName, BankNumber, IBAN, BIC, LexCustomerID, ServicePassword;
    }

    public class AccountCreateResponse
    {
        public AccountCreateResult AccountCreateResult;
        public AccountStatus AccountStatus;
    }

    /// <summary>
    /// Outcomes of account creation: success, an existing account, an existing database Guid, or
    /// bad parameters.
    /// </summary>
    public enum AccountCreateResult { Created, AccountExists, DBGuidExists, ParameterError }

    public class AccountStatus
    {
        /// <summary>
        /// Declared as a class here, whereas AccountStatus in AlleLio.LexClient is a struct.
        /// </summary>
        public bool Revoked, Authenticated;
    }

    public class GetGiroCodeRequest
    {
        public string AddressedTo, BIC, IBAN, Currency, Reference, Purpose, Information;
        public decimal Amount;
        public int CodeSet;
    }

    public class GetGiroCodeResponse
    {
        public bool CodeSuccessfullyCreated;
        public byte[] EPCCode;
        public string ErrorMessage;
    }
}
