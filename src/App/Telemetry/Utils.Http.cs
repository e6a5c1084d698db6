/*
 * Wraps HttpWebRequest in three async helpers that return a response body as text, or null when
 * the input is blank or the request fails, so callers need only test for null. FetchTextAsync
 * issues a GET. PostTextAsync encodes a string as UTF-8 and hands the bytes to PostBytesAsync,
 * which sends them as a JSON POST. Each helper calls WebUtils.EnableSecureProtocols before
 * building its request, and none of them rethrows an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace App.Telemetry {
    public static class HttpTextClient {
        public static async Task<string> FetchTextAsync(string url) {
            if (StringHelper.IsBlank(url)) {
                Log.Here(null);
                return null;
            }

            WebUtils.EnableSecureProtocols();

            try {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
                httpWebRequest.Method = @"GET";
                // A non-success status such as 404 comes out of GetResponseAsync as a
                // WebException, so it lands in the catch below and yields null rather than the
                // error page.
                using (var response = await httpWebRequest.GetResponseAsync()) {
                    return new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
            } catch (Exception e) {
                Log.Warning(e);
                return null;
            }
        }

        public static async Task<string> PostTextAsync(string url, string text) {
            if (StringHelper.IsBlank(url)) {
                Log.Here(null);
                return null;
            }

            if (StringHelper.IsBlank(text)) {
                Log.Warning("No text.");
                return null;
            }

            WebUtils.EnableSecureProtocols();

            try {
                var data = Encoding.UTF8.GetBytes(text);
                if (data == null) return null;
            
                // Delegating keeps a single POST path; PostBytesAsync checks the URL again and
                // calls EnableSecureProtocols a second time.
                return await PostBytesAsync(url, data);
            } catch (Exception e) {
                Log.Warning(e);
                return null;
            }
        }

        public static async Task<string> PostBytesAsync(string url, byte[] data) {
            if (StringHelper.IsBlank(url)) {
                Log.Here(null);
                return null;
            }

            if (data == null || data.Length == 0) { 
                Log.Warning("No data.");
                return null;
            }

            WebUtils.EnableSecureProtocols();

            try {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
                httpWebRequest.Accept = @"application/json";
                httpWebRequest.ContentType = @"application/json";
                httpWebRequest.Method = @"POST";
                // The body is written to the request stream before GetResponseAsync is awaited,
                // and that await is where the reply is received.
                using (var requestStream = await httpWebRequest.GetRequestStreamAsync()) {
                    requestStream.Write(data, 0, data.Length);
                    using (var response = await httpWebRequest.GetResponseAsync()) {
                        return new StreamReader(response.GetResponseStream()).ReadToEnd();
                    }
                }
            } catch (WebException e) {
                Log.Warning(e, "Web Exception");
                // When the server sent an error body, it is logged at error level so the reason
                // for a rejected POST is kept even though the caller only sees null.
                if (e.Response != null) {
                    using (var stream = e.Response.GetResponseStream()) {
                        using (var reader = new StreamReader(stream)) {
                            Log.Error(reader.ReadToEnd());
                        }
                    }
                }

                return null;
            } catch (Exception e) {
                Log.Warning(e);
                return null;
            }
        }
    }
}
