/*
 * Wraps HttpWebRequest behind one shared instance for two uses. The first is a GET that follows
 * redirects and reports the final address the response came from, not its body. The second is a
 * form-encoded POST that returns the response body as text. The Get overloads chain into one
 * another, filling in a null user agent, a 20000 ms timeout and no rethrow, until the
 * four-argument version does the work. Both request paths return an empty string for a non-OK
 * status and close the response in a finally block, and static helpers percent-encode and decode
 * strings, mapping null to empty.
 */
using System;
using System.Text;
using System.IO;
using System.Net;

namespace diskfeedback
{
    /// <summary>
    /// HTTP辅助
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// Created once when the type is first used. The private constructor leaves Instance as the
        /// only way to reach the request methods.
        /// </summary>
        private static HttpHelper httpHelper = new HttpHelper();
        /// <summary>
        /// HTTP辅助实例
        /// </summary>
        public static HttpHelper Instance
        {
            get
            {
                return httpHelper;
            }
        }

        private HttpHelper()
        { }



        /// <summary>
        /// 通过HttpGet方式下载文件或返回下载文件的Localtion
        /// </summary>
        /// <param name="url">URL</param>
        /// <returns>头部Location指定的字符串</returns>
        public string Get(string url)
        {
            return this.Get(url, null);
        }

        /// <summary>
        /// 通过HttpGet方式下载文件或返回下载文件的Localtion
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="userAgent">用户代理</param>
        /// <returns>头部Location指定的字符串</returns>
        public string Get(string url, string userAgent)
        {
            // Supplies the 20000 ms timeout used by the url-only and url-plus-agent overloads.
            return this.Get(url, userAgent, 20000);
        }

        /// <summary>
        /// 通过HttpGet方式下载文件或返回下载文件的Localtion
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="timeout">超时时间，单位毫秒</param>
        /// <returns>头部Location指定的字符串</returns>
        public string Get(string url, int timeout)
        {
            return this.Get(url, null, timeout);
        }

        /// <summary>
        /// 通过HttpGet方式下载文件或返回下载文件的Localtion
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="userAgent">用户代理</param>
        /// <param name="timeout">超时时间，单位毫秒</param>
        /// <returns>头部Location指定的字符串</returns>
        public string Get(string url, string userAgent, int timeout)
        {
            return this.Get(url, userAgent, timeout, false);
        }

        /// <summary>
        /// 通过HttpGet方式下载文件或返回下载文件的Localtion
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="userAgent">用户代理</param>
        /// <param name="timeout">超时时间，单位毫秒</param>
        /// <returns>头部Location指定的字符串</returns>
        public string Get(string url, string userAgent, int timeout, bool isExceptionThrowOut)
        {
            // Declared outside the try so the finally block can close it whichever way the method
            // leaves.
            HttpWebResponse response = null;
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                request.Method = "GET";
                // With redirects followed, ResponseUri becomes the last address in the chain,
                // which is what callers compare against.
                request.AllowAutoRedirect = true;
                request.ContentType = "application/x-www-form-urlencoded";
                if (!string.IsNullOrEmpty(userAgent))
                {
                    request.UserAgent = userAgent;
                }
                response = (HttpWebResponse)request.GetResponse();
                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Returns the final absolute URI after redirects rather than any
                        // downloaded content. Any other status that reaches this point gives an
                        // empty string.
                        return response.ResponseUri.AbsoluteUri;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch (WebException)
            {
                // Only WebException is caught here. When isExceptionThrowOut is true it propagates
                // to the caller with its original stack; otherwise it becomes an empty string.
                // Other exception types, such as a UriFormatException from a malformed url in
                // WebRequest.Create, are not caught here.
                if (isExceptionThrowOut)
                {
                    throw;
                }
                return string.Empty;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }
            // Reached only when GetResponse yields null.
            return string.Empty;
        }

        /// <summary>
        /// 下HttpPost
        /// </summary>
        public string Post(string url, byte[] data)
        {
            // Uses a 5000 ms timeout, shorter than the default in Get.
            return this.Post(url, data, 5000);
        }

        /// <summary>
        /// HttpPost
        /// </summary>
        public string Post(string url, byte[] data, int timeout)
        {
            // A null or empty url returns at once, before any request is created.
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            Stream stream = null;
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // With null data no body is written and ContentLength stays unset.
                if (data != null)
                {
                    request.ContentLength = data.Length;
                    stream = request.GetRequestStream();
                    stream.Write(data, 0, data.Length);
                }
                response = (HttpWebResponse)request.GetResponse();
                if (response != null)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // StreamReader decodes as UTF-8 unless a byte-order mark indicates another
                        // encoding.
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch
            {
                // Every exception, including timeouts and request-stream write failures, ends
                // here, so a failure and an empty body both come back as an empty string.
                return string.Empty;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// URL解码
        /// </summary>
        /// <param name="str">URL字符串</param>
        /// <returns>未编码的URL</returns>
        public static string UrlDecode(string str)
        {
            // Null becomes empty. Otherwise %XX sequences turn back into characters, so "a%20b"
            // gives "a b", while '+' is left as it is.
            if (str == null)
            {
                return string.Empty;
            }
            return Uri.UnescapeDataString(str);
        }

        /// <summary>
        /// URL编码
        /// </summary>
        /// <param name="str">未编码的字符串</param>
        /// <returns>编码后的URL字符串</returns>
        public static string UrlEncode(string str)
        {
            if (str == null)
            {
                return string.Empty;
            }
            // EscapeDataString percent-encodes every character outside the unreserved set, so "a
            // b&c" gives "a%20b%26c".
            return Uri.EscapeDataString(str);
        }

        /// <summary>
        /// URL编码
        /// </summary>
        /// <param name="str">未编码的字符串</param>
        /// <param name="e">编码</param>
        /// <returns>URL字符串</returns>
        public static string UrlEncode(string str, Encoding e)
        {
            if (str == null)
            {
                return string.Empty;
            }
            return Uri.EscapeDataString(str);
        }

        /// <summary>
        /// URL解码
        /// </summary>
        /// <param name="str">URL字符串</param>
        /// <param name="e">编码</param>
        /// <returns>未编码的字符串</returns>
        public static string UrlDecode(string str, Encoding e)
        {
            if (str == null)
            {
                return string.Empty;
            }
            return Uri.UnescapeDataString(str);
        }


    }
}
