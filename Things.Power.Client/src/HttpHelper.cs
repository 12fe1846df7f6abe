/*
 * Wraps WebClient for three blocking HTTP calls: a JSON POST, a string GET and a byte download.
 * Each call builds a new client, logs any exception through NLog and returns a fallback value
 * instead of throwing.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Net;
using System.Text;

namespace Things.Power.Client
{
    public class HttpHelper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        public static string PostJson<T>(string url, T value)
        {
            try
            {
                WebClient wc = new WebClient();
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                wc.Headers[HttpRequestHeader.Accept] = "application/json";

                // The value is serialized with Json.NET and sent as UTF-8 bytes, and the reply is
                // decoded as UTF-8 as well.
                string jsonValue = JsonConvert.SerializeObject(value);
                var data = wc.Encoding.GetBytes(jsonValue);
                var resultData = wc.UploadData(url, "POST", data);
                // This runs only after UploadData returns; a failed post is logged by the catch.
                log.Info("url" + url + "---" + jsonValue);
                return wc.Encoding.GetString(resultData);
            }
            catch (Exception e)
            {
                log.Error(e);
                // An empty string is returned both on failure and for an empty reply body.
                return "";
            }
        }

        public static string Get(string url)
        {
            try
            {
                WebClient wc = new WebClient();
                // The reply is decoded with WebClient's default Encoding, since none is set here.
                return wc.DownloadString(url);
            }
            catch (Exception e)
            {
                log.Error(e);
                return "";
            }
        }

        public static byte[] DownloadData(string url)
        {
            try
            {
                var wc = new WebClient();
                return wc.DownloadData(url);
            }
            catch (Exception e)
            {
                log.Error(e);
                // This returns null here, unlike the empty string the other two methods return.
                return null;
            }
        }
    }
}
