/*
 * Sends a signed XML request through the XiMessenger SOAP service and returns the answer text.
 * SendAuthenticatedRequest signs the request with the certificate's stored key, calls the service
 * with account ID, service name, XML and signature, and turns an exception answer into
 * XmlStructException.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using AlleLio.Cryptography;

namespace AlleLio.XiMessenger
{
    public class XiMessengerClient
    {
        // Signiert Dienst und Anfrage mit dem Schlüssel des Zertifikats aus dem Speicher
        public string SendAuthenticatedRequest(string URL, string Proxy, string AccountID, Certificate Certificate, string Service, string Xml)
        {
            // The signature covers the service name and XML joined with no separator, e.g. service
            // "S" and XML "<a/>" are signed as the UTF-8 bytes of "S<a/>".
            byte[] Signature = XiSigner.Sign(Encoding.UTF8.GetBytes(Service + Xml), XiSigner.KeyFromStore(Certificate));

            XiMessengerService Messenger = new XiMessengerService();
            Messenger.Url = URL;
            Messenger.Proxy = new WebProxy(Proxy);

            string Answer = Messenger.Request(AccountID, Service, Xml, Signature);
            // Only the prefix is checked; any other answer is returned unchanged.
            if (Answer.StartsWith("<ExceptionXML"))
            {
                throw new XmlStructException(Answer);
            }
            return Answer;
        }
    }

    /// <summary>The service answered an exception structure (ExceptionXML); Message holds it.</summary>
    public class XmlStructException : Exception
    {
        public XmlStructException(string Message) : base(Message) { }
    }

    [WebServiceBinding(Name = "XiMessengerSoap", Namespace = "urn:AlleLio:XiMessenger")]
    [SoapDocumentService(SoapBindingUse.Literal, SoapParameterStyle.Wrapped)]
    public class XiMessengerService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod]
        public string Request(string AccountID, string Service, string Xml, byte[] Signature)
        {
            return (string)Invoke("Request", new object[] { AccountID, Service, Xml, Signature })[0];
        }
    }
}
