using System;
using AlleLio.Tix.Exceptions;
using QRCoder;
using Xunit;

namespace AlleLio.LexClient.Tests
{
    /// <summary>
    /// xUnit hands every class in the StandIn collection the same fixture instance and does not run
    /// them in parallel with each other, so all of them share one server and its in-memory
    /// accounts.
    /// </summary>
    [Collection("StandIn")]
    public class AccountTests
    {
        private readonly StandIn i_StandIn;

        public AccountTests(StandIn StandIn)
        {
            i_StandIn = StandIn;
        }

        [Fact]
        public void AccountCreate_RefusesDuplicatesAndMissingParameters()
        {
            AccountClient Client = new AccountClient();
            AccountCreateRequest Request = i_StandIn.NewRequest(Client.CreateCertificate("Muster", "Erika", ""));
            Client.AccountInit(i_StandIn.Url);

            // The steps change one field at a time, so each request gets past the earlier server
            // checks and meets the next one. The same request gives AccountExists, shown as
            // DuplicateException. A new ID with the old DatabaseGuid gives DBGuidExists. A new
            // guid with bytes that do not parse as a certificate gives ParameterError, shown as
            // ArgumentException.
            AccountStatus Status = Client.AccountCreate(Request);
            Assert.False(Status.Authenticated || Status.Revoked);
            Assert.Throws<DuplicateException>(() => Client.AccountCreate(Request));
            Request.AccountID += "-2";
            Assert.Throws<DuplicateDBGuidException>(() => Client.AccountCreate(Request));
            Request.DatabaseGuid = Guid.NewGuid();
            Request.Certificate = new byte[] { 1, 2, 3 };
            Assert.Throws<ArgumentException>(() => Client.AccountCreate(Request));
        }

        [Fact]
        public void AccountGetDataAndUpdate_KeepTheAccountData()
        {
            AccountClient Client = i_StandIn.NewAccount(out _, out _);
            AccountGetDataResponse Data = Client.AccountGetData(new AccountGetDataRequest());
            Assert.Equal("Mustermann", Data.AccountData.Name);
            Assert.Equal(50, Data.FreeSignaturesTotal);

            Data.AccountData.City = "Freiburg";
            Client.AccountUpdate(Data.AccountData);
            Assert.Equal("Freiburg", Client.AccountGetData(new AccountGetDataRequest()).AccountData.City);
        }

        [Fact]
        public void AuthenticationCallAndActivate_AuthenticateWithTheSpokenCode()
        {
            AccountClient Client = i_StandIn.NewAccount(out _, out string AccountID);
            Assert.Throws<PhoneNumberException>(() => Client.AccountAuthenticationCall("0761-AB"));
            Client.AccountAuthenticationCall("+49 761 1234567");
            // A wrong code is refused but does not clear the issued code, so the right code still
            // works afterwards.
            Assert.Throws<IncorrectCodeException>(() => Client.AccountActivate("falsch"));

            Client.AccountActivate(i_StandIn.Server.SpokenCode(AccountID));
            Assert.True(Client.AccountGetData(new AccountGetDataRequest()).AccountStatus.Authenticated);
            // Once the account is authenticated, the check for an existing authentication runs
            // before any code comparison, so any code gives IsAuthenticatedException.
            Assert.Throws<IsAuthenticatedException>(() => Client.AccountActivate("123456"));
        }

        [Fact]
        public void AccountCancel_RevokesTheAccount()
        {
            AccountClient Client = i_StandIn.NewAccount(out _, out _);
            Assert.True(Client.AccountCancel().Revoked);
            // Revoked is checked for every signed call before the call's own work runs, so even
            // reading the account data is refused.
            Assert.Throws<AccountCanceledException>(() => Client.AccountGetData(new AccountGetDataRequest()));
        }

        [Fact]
        public void GetLetterPrice_PricesThePages()
        {
            AccountClient Client = i_StandIn.NewAccount(out _, out _);
            // The first page costs 0.95 and each further page 0.15, so 3 pages cost 0.95 + 0.15 ×
            // 2 = 1.25. A request with no Pages set has 0 pages, which is below 1 and gives
            // ArgumentException.
            Assert.Equal(1.25m, Client.GetLetterPrice(new GetNewLetterPriceRequest { Pages = 3 }).Price);
            Assert.Throws<ArgumentException>(() => Client.GetLetterPrice(new GetNewLetterPriceRequest()));
        }

        [Fact]
        public void GetProductVersionExpiration_ReadsUnreleasedVersions()
        {
            AccountClient Client = i_StandIn.NewAccount(out _, out _);
            GetProductVersionExpirationRequest Request = new GetProductVersionExpirationRequest { Product = "Lexware faktura", Version = "2027" };
            // Depends on ProductVersions.txt beside the server holding a line "Lexware
            // faktura;2027;" with a date that parses to 30 June 2027. Version 2026 finds no
            // matching three-field line, so the call fails.
            Assert.Equal(new DateTime(2027, 6, 30), Client.GetProductVersionExpiration(Request));
            Request.Version = "2026";
            Assert.Throws<ArgumentException>(() => Client.GetProductVersionExpiration(Request));
        }

        [Fact]
        public void GetGiroCode_DrawsTheEpcText()
        {
            AccountClient Client = new AccountClient();
            Client.AccountInit(i_StandIn.Url);
            GetGiroCodeRequest Request = new GetGiroCodeRequest { AddressedTo = "Musterhandel", BIC = "XITESTDE", IBAN = "DE02120300000000202051", Currency = "EUR", Amount = 12.3m, Purpose = "Rechnung 4711", CodeSet = 1 };

            GetGiroCodeResponse Response = Client.GetGiroCode(Request);
            // The server joins the fields with \n: BCD, 002, the code set 1, SCT, BIC, name, IBAN,
            // then the amount 12.3 written with two decimals as EUR12.30. After that come an empty
            // purpose code, the empty Reference, the Purpose, and the empty Information, which
            // leaves the trailing newline.
            string Epc = "BCD\n002\n1\nSCT\nXITESTDE\nMusterhandel\nDE02120300000000202051\nEUR12.30\n\n\nRechnung 4711\n";
            Assert.True(Response.CodeSuccessfullyCreated);
            // Building the QR code with the same settings gives byte-identical PNG data: ECC level
            // M, UTF-8 forced because CodeSet is 1, and 4 pixels per module.
            Assert.Equal(new PngByteQRCode(new QRCodeGenerator().CreateQrCode(Epc, QRCodeGenerator.ECCLevel.M, true)).GetGraphic(4), Response.EPCCode);

            // Reference and Purpose together are refused as mutually exclusive, and the response
            // then carries no image.
            Request.Reference = "RF18539007547034";
            Response = Client.GetGiroCode(Request);
            Assert.False(Response.CodeSuccessfullyCreated);
            Assert.Null(Response.EPCCode);
        }

        [Fact]
        public void SignedCall_WithAnotherAccountsKey_IsRefused()
        {
            i_StandIn.NewAccount(out CertificateAndKey OwnKey, out _);
            i_StandIn.NewAccount(out CertificateAndKey OtherKey, out string OtherID);
            AccountClient Forger = new AccountClient();
            // The client claims the other account's ID and certificate but is given its own
            // PKCS#12. The server checks the signature against the certificate stored for OtherID,
            // so verification fails.
            Forger.AccountInit(i_StandIn.Url, OtherID, OtherKey.Certificate, OwnKey.PKCS12);
            Assert.Throws<SignatureException>(() => Forger.AccountGetData(new AccountGetDataRequest()));
        }

        [Fact]
        public void FallbackUrl_IsUsedWhenTheMainServerIsDown()
        {
            i_StandIn.NewAccount(out CertificateAndKey Key, out string AccountID);
            AccountClient Client = new AccountClient();
            Client.AccountInit("http://127.0.0.1:" + StandIn.FreePort() + "/", i_StandIn.Url, AccountID, Key.Certificate, Key.PKCS12);
            Assert.Equal("Mustermann", Client.AccountGetData(new AccountGetDataRequest()).AccountData.Name);
        }
    }
}
