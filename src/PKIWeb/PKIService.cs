using System.Web.Services;
using System.Web.Services.Protocols;

namespace PKIWeb
{
    /// <summary>
    /// SOAP client proxy of the signing web service. The signature comes back as hex text.
    /// </summary>
    [WebServiceBinding(Name = "PKIServiceSoap", Namespace = PKIService.ns)]
    public class PKIService : SoapHttpClientProtocol
    {
        public const string ns = "urn:PKIWeb/";

        [SoapDocumentMethod(ns + "SignMFGCommand_NGA", RequestNamespace = ns, ResponseNamespace = ns)]
        public string SignMFGCommand_NGA(string serialnum, byte[] data)
        {
            return (string)this.Invoke("SignMFGCommand_NGA", new object[] { serialnum, data })[0];
        }

        /// <summary>
        /// Signs only for a user that the service knows; otherwise the signature is empty and
        /// message says why.
        /// </summary>
        [SoapDocumentMethod(ns + "SignMFGCommand_NGA_WithUser", RequestNamespace = ns, ResponseNamespace = ns)]
        public string SignMFGCommand_NGA_WithUser(string username, string encryptedpwd, string serialnum, byte[] data, out string message)
        {
            object[] results = this.Invoke("SignMFGCommand_NGA_WithUser", new object[] { username, encryptedpwd, serialnum, data });
            message = (string)results[1];
            return (string)results[0];
        }
    }
}
