using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using WelneMex.Log;

namespace WelneMex.Network
{
    public class HTTPClient
    {
        /// <summary>
        /// Posts the fields as a form; the optional headers are sent when not empty. Returns ""
        /// on success, else the error text.
        /// </summary>
        public static string PostFake(string url, NameValueCollection data, out string response, string userAgent, string referer, string cookie)
        {
            response = string.Empty;
            try
            {
                // UploadValues sends the fields form-encoded. The reply bytes are decoded as
                // UTF-8.
                using (var client = new WebClient())
                {
                    if (!string.IsNullOrEmpty(userAgent)) client.Headers[HttpRequestHeader.UserAgent] = userAgent;
                    if (!string.IsNullOrEmpty(referer)) client.Headers[HttpRequestHeader.Referer] = referer;
                    if (!string.IsNullOrEmpty(cookie)) client.Headers[HttpRequestHeader.Cookie] = cookie;
                    response = Encoding.UTF8.GetString(client.UploadValues(url, "POST", data));
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Error("Post to " + url + " failed -- " + ex.Message);
                // Callers test for an empty result to detect success. The response stays empty on
                // failure.
                return ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns "" on success, else the error text. A file already at the path is overwritten.
        /// </summary>
        public static string DownloadFile(string url, string file)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, file);
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Error("Download of " + url + " failed -- " + ex.Message);
                return ex.Message;
            }
            return string.Empty;
        }
    }
}
