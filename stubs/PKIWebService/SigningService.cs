// Stand-in for the signing web service, a server that cannot be had here. It answers the two SOAP
// calls of PKIWeb's client on HttpListener: it signs the bytes it is sent with RSA and SHA-256, with
// a key made at start, and answers the signature as upper-case hex. The "with user" call signs only
// for the user name and password it was started with.
// Start: mono PKIWebService.exe http://localhost:8731/ <user name> <password>
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace PKIWebService
{
    public class SigningService
    {
        private const string ns = "urn:PKIWeb/";
        private readonly HttpListener listener = new HttpListener();
        private readonly RSA key = RSA.Create();
        private readonly string username;
        private readonly string password;

        public SigningService(string prefix, string username, string password)
        {
            listener.Prefixes.Add(prefix);
            this.username = username;
            this.password = password;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: PKIWebService.exe <prefix, e.g. http://localhost:8731/> <user name> <password>");
                Environment.Exit(2);
            }
            new SigningService(args[0], args[1], args[2]).Start();
            Console.WriteLine("Signing service stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                answer(context);
            }
        }

        private void answer(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);
            XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
            names.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", names);
            byte[] data = Convert.FromBase64String(text(call, "data"));

            string result = "";
            string message = "";
            bool withUser = call.LocalName == "SignMFGCommand_NGA_WithUser";
            if (withUser && (text(call, "username") != username || text(call, "encryptedpwd") != password))
            {
                message = "Unknown user name or wrong password.";
            }
            else
            {
                byte[] signature = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                result = BitConverter.ToString(signature).Replace("-", "");
            }

            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + call.LocalName + "Response xmlns=\"" + ns + "\">"
                + "<" + call.LocalName + "Result>" + result + "</" + call.LocalName + "Result>"
                + (withUser ? "<message>" + message + "</message>" : "")
                + "</" + call.LocalName + "Response></soap:Body></soap:Envelope>";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string text(XmlElement call, string name)
        {
            XmlElement element = call[name, ns];
            return element == null ? "" : element.InnerText;
        }
    }
}
