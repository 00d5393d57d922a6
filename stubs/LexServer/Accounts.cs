// Stand-in for the AlleLio LexAccount service: accounts in memory, each signed request checked against
// the certificate the account was created with. The phone call is printed, not made.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Services;
using AlleLio.Cryptography;
using AlleLio.LexClient;
using AlleLio.Tix;
using AlleLio.Tix.Exceptions;
using QRCoder;
using Lex = AlleLio.LexClient.XiLexAccount;

namespace AlleLio.LexServer
{
    public partial class StandInServer
    {
        private const int FreeSignatures = 50;
        private const decimal FirstPagePrice = 0.95m, FurtherPagePrice = 0.15m;

        private class Account
        {
            public string AccountID;
            public Guid DatabaseGuid;
            public Certificate Certificate;
            public AccountData Data;
            public AccountStatus Status;
            public string Code;
            public List<Job> Jobs = new List<Job>();
        }

        private readonly Dictionary<string, Account> i_Accounts = new Dictionary<string, Account>();
        private readonly Random i_Random = new Random();

        /// <summary>The activation code the last phone call spoke, as the caller heard it.</summary>
        public string SpokenCode(string AccountID)
        {
            return i_Accounts[AccountID].Code;
        }

        [WebMethod]
        public Lex.AccountCreateResponse AccountCreate(Lex.AccountCreateRequest request)
        {
            Lex.AccountCreateResponse Response = new Lex.AccountCreateResponse { AccountStatus = new Lex.AccountStatus() };
            Certificate Certificate = null;
            try
            {
                Certificate = new Certificate(request.Certificate);
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(request.AccountID) || request.AccountData == null || request.DatabaseGuid == Guid.Empty || Certificate == null)
            {
                Response.AccountCreateResult = Lex.AccountCreateResult.ParameterError;
            }
            else if (i_Accounts.ContainsKey(request.AccountID))
            {
                Response.AccountCreateResult = Lex.AccountCreateResult.AccountExists;
            }
            else if (i_Accounts.Values.Any(A => A.DatabaseGuid == request.DatabaseGuid))
            {
                Response.AccountCreateResult = Lex.AccountCreateResult.DBGuidExists;
            }
            else
            {
                i_Accounts.Add(request.AccountID, new Account
                {
                    AccountID = request.AccountID,
                    DatabaseGuid = request.DatabaseGuid,
                    Certificate = Certificate,
                    Data = XmlText.Read<AccountData>(XmlText.Write(request.AccountData))
                });
                Response.AccountCreateResult = Lex.AccountCreateResult.Created;
            }
            return Response;
        }

        // Prüft Konto und Signatur der Anfrage, führt Job aus; Fehler gehen im signierten Paket zurück
        private byte[] Signed(byte[] Request, Func<Account, object, object> Job)
        {
            object Result;
            try
            {
                Account Account = null;
                ValidatedResponseNetworkDataPackage Package = new ValidatedResponseNetworkDataPackage(Request, Id => (Account = FindAccount(Id)).Certificate);
                NotCanceled(Account);
                Result = Job(Account, Package.Userdata);
            }
            catch (Exception E)
            {
                Result = E;
            }
            return SignedReply(Result);
        }

        private Account FindAccount(string AccountID)
        {
            Account Account;
            if (!i_Accounts.TryGetValue(AccountID, out Account))
            {
                throw new AccountException("Konto " + AccountID + " unbekannt.");
            }
            return Account;
        }

        [WebMethod]
        public byte[] AccountGetData(byte[] request)
        {
            return Signed(request, (A, U) => new AccountGetDataResponse
            {
                AccountData = A.Data,
                AccountStatus = A.Status,
                FreeSignaturesTotal = FreeSignatures,
                FreeSignaturesUsed = Math.Min(A.Jobs.Count, FreeSignatures)
            });
        }

        [WebMethod]
        public byte[] AccountBookings(byte[] request)
        {
            return Signed(request, (A, U) => Bookings(A));
        }

        [WebMethod]
        public byte[] AccountUpdate(byte[] request)
        {
            return Signed(request, (A, U) =>
            {
                A.Data = (AccountData)U;
                return A.Status;
            });
        }

        [WebMethod]
        public byte[] AccountCancel(byte[] request)
        {
            return Signed(request, (A, U) =>
            {
                A.Status.Revoked = true;
                return A.Status;
            });
        }

        [WebMethod]
        public byte[] AccountAuthenticationCall(byte[] request)
        {
            return Signed(request, (A, U) =>
            {
                NotYetAuthenticated(A);
                string Phonenumber = (string)U;
                if (Phonenumber == null || !Regex.IsMatch(Phonenumber, @"^\+?[0-9][0-9 /()-]{5,}$"))
                {
                    throw new PhoneNumberException("Telefonnummer ungültig: " + Phonenumber);
                }
                A.Code = i_Random.Next(100000, 1000000).ToString();
                Console.WriteLine("Anruf bei " + Phonenumber + " (Konto " + A.AccountID + "): Ihr Aktivierungscode lautet " + A.Code);
                return A.Status;
            });
        }

        [WebMethod]
        public byte[] AccountActivate(byte[] request)
        {
            return Signed(request, (A, U) =>
            {
                NotYetAuthenticated(A);
                if (A.Code == null || (string)U != A.Code)
                {
                    throw new IncorrectCodeException("Aktivierungscode falsch.");
                }
                A.Status.Authenticated = true;
                A.Code = null;
                return A.Status;
            });
        }

        private static void NotCanceled(Account Account)
        {
            if (Account.Status.Revoked)
            {
                throw new AccountCanceledException("Konto " + Account.AccountID + " ist gekündigt.");
            }
        }

        private static void NotYetAuthenticated(Account Account)
        {
            if (Account.Status.Authenticated)
            {
                throw new IsAuthenticatedException("Konto " + Account.AccountID + " ist bereits authentifiziert.");
            }
        }

        [WebMethod]
        public byte[] LetterPrice(byte[] request)
        {
            return Signed(request, (A, U) =>
            {
                int Pages = ((GetNewLetterPriceRequest)U).Pages;
                if (Pages < 1)
                {
                    throw new ArgumentException("Seitenzahl fehlt.");
                }
                return new GetNewLetterPriceResponse { Price = FirstPagePrice + FurtherPagePrice * (Pages - 1) };
            });
        }

        [WebMethod]
        public byte[] ProductVersionExpiration(byte[] request)
        {
            return Signed(request, (A, U) =>
            {
                GetProductVersionExpirationRequest Request = (GetProductVersionExpirationRequest)U;
                string[] Version = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProductVersions.txt"))
                    .Select(Line => Line.Split(';')).FirstOrDefault(Fields => Fields[0] == Request.Product && Fields.Length == 3 && Fields[1] == Request.Version);
                if (Version == null)
                {
                    throw new ArgumentException("Keine unveröffentlichte Version " + Request.Product + " " + Request.Version + ".");
                }
                return DateTime.Parse(Version[2], CultureInfo.InvariantCulture).Ticks;
            });
        }

        // SEPA-Girocode nach EPC069-12 (Version 002)
        [WebMethod]
        public Lex.GetGiroCodeResponse GetGiroCode(Lex.GetGiroCodeRequest request)
        {
            Lex.GetGiroCodeResponse Response = new Lex.GetGiroCodeResponse();
            if (string.IsNullOrEmpty(request.AddressedTo) || string.IsNullOrEmpty(request.IBAN) || request.Currency != "EUR")
            {
                Response.ErrorMessage = "Empfänger, IBAN und Währung EUR sind nötig.";
            }
            else if (request.Amount < 0.01m || request.Amount > 999999999.99m)
            {
                Response.ErrorMessage = "Betrag außerhalb von 0,01 bis 999999999,99.";
            }
            else if (!string.IsNullOrEmpty(request.Reference) && !string.IsNullOrEmpty(request.Purpose))
            {
                Response.ErrorMessage = "Referenz und Verwendungszweck schließen sich aus.";
            }
            else
            {
                string Text = string.Join("\n", "BCD", "002", request.CodeSet, "SCT", request.BIC, request.AddressedTo, request.IBAN,
                    request.Currency + request.Amount.ToString("0.00", CultureInfo.InvariantCulture), "", request.Reference, request.Purpose, request.Information);
                using (QRCodeData Code = new QRCodeGenerator().CreateQrCode(Text, QRCodeGenerator.ECCLevel.M, request.CodeSet == 1))
                {
                    Response.EPCCode = new PngByteQRCode(Code).GetGraphic(4);
                }
                Response.CodeSuccessfullyCreated = true;
            }
            return Response;
        }
    }
}
