// Stand-in for the AlleLio Lex service: the SOAP host. Every method marked [WebMethod] answers the
// SOAP call of its name (document/literal, wrapped); the service's own key signs the replies.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Web.Services;
using System.Xml;
using System.Xml.Serialization;
using AlleLio.Cryptography;
using AlleLio.LexClient;
using AlleLio.Tix;

namespace AlleLio.LexServer
{
    public partial class StandInServer
    {
        private readonly HttpListener i_Listener = new HttpListener();
        private readonly LoginData i_ServerLogin;
        private readonly byte[] i_ServerPkcs12;
        private string i_CallerIP;

        public string Url { get; }

        public StandInServer(int Port)
        {
            Url = "http://127.0.0.1:" + Port + "/";
            i_Listener.Prefixes.Add(Url);

            // Schlüssel des Dienstes, bei jedem Start neu
            CertificateAndKey ServerKey = new AccountClient().CreateCertificate("Stand-in", "Lex", "");
            i_ServerLogin = new LoginData { AccountCertificate = new Certificate(ServerKey.Certificate), AccountID = "LexServer" };
            i_ServerPkcs12 = ServerKey.PKCS12;
        }

        public void Start()
        {
            i_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            i_Listener.Close();
        }

        private void Serve()
        {
            while (i_Listener.IsListening)
            {
                HttpListenerContext Context;
                try
                {
                    Context = i_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                lock (this)
                {
                    Answer(Context);
                }
            }
        }

        private void Answer(HttpListenerContext Context)
        {
            string Body;
            try
            {
                XmlDocument Request = new XmlDocument();
                Request.Load(Context.Request.InputStream);
                XmlElement Call = (XmlElement)Request.SelectSingleNode("//*[local-name()='Body']/*");
                // ASP.NET web services route a request by its SOAPAction header by default. This
                // host ignores that header and takes the method from the name of the first element
                // in the SOAP Body.
                MethodInfo Method = GetType().GetMethod(Call.LocalName);
                if (Method == null || !Method.IsDefined(typeof(WebMethodAttribute)))
                {
                    throw new ArgumentException("Unbekannte Methode " + Call.LocalName);
                }
                XmlElement[] Arguments = Call.ChildNodes.OfType<XmlElement>().ToArray();
                object[] Values = Method.GetParameters().Select(P => Read(P.ParameterType, Arguments.FirstOrDefault(A => A.LocalName == P.Name))).ToArray();

                i_CallerIP = Context.Request.RemoteEndPoint.Address.ToString();
                object Result = Method.Invoke(this, Values);

                Body = "<" + Call.LocalName + "Response xmlns=\"" + Call.NamespaceURI + "\">"
                    + XmlText.Write(Result, new XmlRootAttribute(Call.LocalName + "Result") { Namespace = Call.NamespaceURI }) + "</" + Call.LocalName + "Response>";
                Context.Response.StatusCode = 200;
            }
            catch (Exception E)
            {
                E = (E as TargetInvocationException)?.InnerException ?? E;
                Body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(E.Message) + "</faultstring></soap:Fault>";
                Context.Response.StatusCode = 500;
            }

            byte[] Envelope = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + Body + "</soap:Body></soap:Envelope>");
            Context.Response.ContentType = "text/xml; charset=utf-8";
            Context.Response.OutputStream.Write(Envelope, 0, Envelope.Length);
            Context.Response.Close();
        }

        private static object Read(Type Type, XmlElement Element)
        {
            if (Element == null)
            {
                return null;
            }
            return XmlText.Serializer(Type, new XmlRootAttribute(Element.LocalName) { Namespace = Element.NamespaceURI }).Deserialize(new XmlNodeReader(Element));
        }

        // Antwortpaket, mit dem Schlüssel des Dienstes signiert
        private byte[] SignedReply(object Result)
        {
            return new SignedRequestNetworkDataPackage(Result, i_ServerLogin, i_ServerPkcs12, true).SignedData.Binary;
        }
    }
}
