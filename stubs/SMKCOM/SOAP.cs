// Stand-in for SMKCOM.SOAP and SMKCOM.HttpService from the maker's common library, which is not
// served. Plain HTTP POSTs; a failure or a timeout throws.
using System.IO;
using System.Net;
using System.Text;

namespace SMKCOM
{
    public class SOAP
    {
        public static string performSOAPOperation(string envelope, string serviceName, string endPoint, int timeout)
        {
            return HttpService.post(endPoint, envelope, "text/xml; charset=utf-8", timeout, serviceName);
        }

        public static string performSOAPOperationBackground(string envelope, string serviceName, string endPoint, int timeout)
        {
            return performSOAPOperation(envelope, serviceName, endPoint, timeout);
        }
    }

    public class HttpService
    {
        public static string PostJson(string url, string json, int timeout)
        {
            return post(url, json, "application/json; charset=utf-8", timeout, null);
        }

        /// <summary>
        /// Returns the reply body. The timeout is in milliseconds; zero or less leaves the default.
        /// </summary>
        internal static string post(string url, string body, string contentType, int timeout, string soapAction)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            if (timeout > 0)
            {
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
            }
            if (soapAction != null) request.Headers["SOAPAction"] = soapAction;

            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
