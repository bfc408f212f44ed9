/*
 * Thin JSON helpers over WebClient: each call serializes its input with Json.NET and sends it. The
 * synchronous calls parse the response without a target type, so callers get Json.NET token
 * objects back.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;

namespace HackAlarm.Services
{
    public class WebApiUtils
    {
        public static object WebApiPost(Uri webApiUrl, object data)
        {
            string retData = "";
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                var json = JsonConvert.SerializeObject(data);
                retData = wc.UploadString(webApiUrl, json);
            }
            // An empty response body deserializes to null.
            return JsonConvert.DeserializeObject(retData);
        }

        public static void WebApiPostAsync(Uri webApiUrl, object data)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                var json = JsonConvert.SerializeObject(data);
                // Returns as soon as the upload starts, and neither the response nor any error
                // reaches the caller.
                wc.UploadStringAsync(webApiUrl, json);
            }
        }

        public static object WebApiGet(Uri webApiUrl, IDictionary<string, object> data)
        {
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";

            string args = "";
            if(data != null)
            {
                foreach(var d in data)
                {
                    if (args.Length != 0)
                        args += "&";
                    // Example: {name: "a b", n: 5} becomes name=a%20b&n=5; values go through
                    // Convert.ToString, so a null value becomes empty.
                    args += $"{Uri.EscapeDataString(d.Key)}={Uri.EscapeDataString(Convert.ToString(d.Value))}";
                }
            }

            // With null or empty data the URL ends in a bare "?".
            var retData = wc.DownloadString($"{webApiUrl}?{args}");
            return JsonConvert.DeserializeObject(retData);
        }
    }
}
