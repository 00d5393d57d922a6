/*
 * Account ID and certificate from which signed request packages are built.
 */
using AlleLio.Cryptography;

namespace AlleLio.Tix
{
    public class LoginData
    {
        public Certificate AccountCertificate;
        public string AccountID;
    }
}
