using System.Configuration;
using IDTechSDK;

namespace PKIWeb
{
    /// <summary>
    /// Client of the signing web service. isTest picks the instance: its address is the appSettings
    /// value PKIWebServiceTestUrl, else PKIWebServiceUrl. A transport error throws.
    /// </summary>
    public class API
    {
        // Read once, before the first proxy: under Mono, System.Web then takes over the configuration.
        private static readonly string url = ConfigurationManager.AppSettings["PKIWebServiceUrl"];
        private static readonly string testUrl = ConfigurationManager.AppSettings["PKIWebServiceTestUrl"];

        public static RETURN_CODE pki_SignMFGCommand_NGA(bool isTest, string serialnum, byte[] data, ref string signdata)
        {
            signdata = service(isTest).SignMFGCommand_NGA(serialnum, data);
            return string.IsNullOrEmpty(signdata) ? RETURN_CODE.RETURN_CODE_DO_FAIL : RETURN_CODE.PKI_SMFG_SUCCESS;
        }

        public static RETURN_CODE pki_SignMFGCommand_NGA_WithUser(bool isTest, string username, string encryptedpwd, string serialnum, byte[] data, ref string signdata, ref string response)
        {
            signdata = service(isTest).SignMFGCommand_NGA_WithUser(username, encryptedpwd, serialnum, data, out response);
            return string.IsNullOrEmpty(signdata) ? RETURN_CODE.RETURN_CODE_DO_FAIL : RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        private static PKIService service(bool isTest)
        {
            PKIService service = new PKIService();
            service.Url = isTest ? testUrl : url;
            return service;
        }
    }
}
