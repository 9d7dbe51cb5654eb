/*
 * Reads and writes a single MAPI property on Exchange folders over WebDAV. Each method first
 * rewrites a path containing "/MBX/" or "/public folders/" into a WebDAV URL on localhost. It then
 * sends an XML request body using the credentials given to the constructor. GetResponseXml sends a
 * SEARCH that reads the property from group items with a given display name, retrying on 400
 * responses or missing results. SetResponseXml sends one PROPPATCH and checks each returned
 * status. Failures are mostly rethrown wrapped with the URL and request method.
 */
using System;
using System.Text;
using System.Net;
using System.Threading;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace ExchangeBackup
{
    public class WebDavProp
    {
        /// <summary>
        /// Retry limit for GetResponseXml only: after the 11th failed attempt the error is thrown.
        /// </summary>
        private const int maxAttemptCount = 10;
        /// <summary>
        /// Attached to every request both methods send.
        /// </summary>
        private ICredentials credentials;
        private string mailBoxUri;
        public WebDavProp(string uri, ICredentials userCredentials)
        {
            mailBoxUri = uri;
            credentials = userCredentials;
        }
        // Gets response xml 
        public string GetResponseXml(string displayName, string UriPath,  string propName)
        {
            byte[] arr = null;
            HttpWebRequest request = null;
            Stream stRqst, stRspns; HttpWebResponse rsps = null;
            string Uri = UriPath;
            if (Uri.IndexOf("/MBX/") > 0)
            {
                Uri = "http://localhost/exchange/" + Uri.Substring(Uri.IndexOf("/MBX/") + 5);
            }
            else
                if (Uri.IndexOf("/public folders/") > 0)
                {
                    Uri = "http://localhost/public/" + Uri.Substring(Uri.IndexOf("/public folders/") + 16);
                }
                else
                {
                    throw new Exception("Bad Uri:" + Uri);
                }
            int attemptCount = 0;
            string propValue;
            // The SQL selects the MAPI property under the alias propName, so the response element
            // carries that tag name. A null displayName is treated as empty, and single quotes are
            // doubled to keep the literal closed.
            string body = @"<?xml version=""1.0""?><d:searchrequest xmlns:d=""DAV:""><d:sql>SELECT " +
                          @"""http://schemas.microsoft.com/mapi/" + propName + @""" as " + propName +
                          @" FROM """ + Uri + @""" WHERE ""DAV:contentclass"" = 'urn:content-classes:group'  and ""DAV:displayname"" = '" +
                          (displayName ?? "").Replace("'", "''") + @"'</d:sql></d:searchrequest>";
            XmlDocument bodyResponse;

            // The loop exits only through break on success or through a thrown exception.
            while (true)
                try
                {
                    // Linear back-off: the delay is 1 s before the second try, 2 s before the
                    // third, and so on, up to 55 s of sleeping in total.
                    if (attemptCount > 0) Thread.Sleep(attemptCount * 1000);
                    rsps = null;
                    request = null;
                    request = (HttpWebRequest)WebRequest.Create(Uri);
                    request.Credentials = credentials;
                    request.Method = "SEARCH";
                    request.ContentType = "text/xml";
                    request.Headers.Add("Translate", "F");
                    arr = Encoding.UTF8.GetBytes(body);
                    request.ContentLength = arr.Length;
                    stRqst = request.GetRequestStream();
                    stRqst.Write(arr, 0, arr.Length);
                    stRqst.Close();
                    stRqst = null;
                    rsps = (HttpWebResponse)request.GetResponse();
                    if(rsps != null)
                    {
                        stRspns = rsps.GetResponseStream();
                        bodyResponse = new XmlDocument();
                        bodyResponse.Load( stRspns );
                        stRspns.Close();
                        rsps.Close(); rsps = null;
                        request = null;
                        // Takes the inner XML of the first element named propName. If there is
                        // none, Item(0) returns null and the resulting NullReferenceException is
                        // retried like a null response.
                        propValue = bodyResponse.GetElementsByTagName(propName).Item(0).InnerXml; 
                        break;
                    }
                    // Routes a null response into the retry handler below.
                    throw new NullReferenceException();
                }
                catch (WebException wEx)
                {
                    request.Abort();
                    HttpWebResponse wResp = (HttpWebResponse)wEx.Response;
                    // With no HTTP response at all, for example a connection failure, the original
                    // WebException propagates unwrapped.
                    if (wResp == null)
                        throw (wEx);
                    switch (wResp.StatusCode)
                    {
                        // Only 400 Bad Request is retried; it shares attemptCount with the
                        // null-result path.
                        case HttpStatusCode.BadRequest:
                            wResp.Close();
                            attemptCount += 1;
                            if (attemptCount > maxAttemptCount)
                                throw new Exception("Failed to get XML response. Uri " + Uri + ". Request method " + request.Method, wEx);
                            break;

                        default:
                            throw new Exception("Failed to get XML response. Uri " + Uri + ". Request method " + request.Method, wEx);
                    }
                }
                catch (NullReferenceException nrEx)
                {
                    // Counts toward the same limit as 400 retries, so mixed failures still stop
                    // after 11 attempts.
                    attemptCount++;
                    if (attemptCount > maxAttemptCount)
                        throw nrEx;
                }
                catch (Exception ex)
                {
                    // Any other error closes a still-open response and is wrapped with the URL and
                    // method.
                    if (rsps != null) rsps.Close();
                    throw new Exception("Failed to get XML response. Uri " + Uri + ". Request method " + request.Method, ex);
                }
            return propValue;
        }
        // Sends request for update property value
        public void SetResponseXml(string UriPath, string propName, string propValue)
        {
            byte[] arr = null;
            HttpWebRequest request = null;
            Stream stRqst, stRspns; HttpWebResponse rsps;
            string Uri = UriPath;
            // Unlike GetResponseXml, the markers are matched case-insensitively here.
            if (Uri.ToUpper().IndexOf("/MBX/") > 0)
            {
                Uri = "http://localhost/exchange/" + Uri.Substring(Uri.ToUpper().IndexOf("/MBX/") + 5);
            }
            else
                if (Uri.ToLower().IndexOf("/public folders/") > 0)
                {
                    Uri = "http://localhost/public/" + Uri.Substring(Uri.ToLower().IndexOf("/public folders/") + 16);
                }
                else
                {
                    throw new Exception("Bad Uri: " + Uri);
                }
            // Builds a propertyupdate that sets one property typed as multi-valued base64 binary.
            string body = @"<?xml version=""1.0""?><a:propertyupdate xmlns:a=""DAV:"" xmlns:d=""http://schemas.microsoft.com/mapi/"" " +
                          @"xmlns:b=""urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/"" xmlns:c=""xml:""><a:set><a:prop><d:";
            // propValue is inserted verbatim, so it must already be valid XML content for that
            // type.
            body = body + propName + @" b:dt=""mv.bin.base64"">" + propValue;
            body = body + @"</d:" + propName + @"></a:prop></a:set></a:propertyupdate>";
            XmlDocument bodyResponse;
            // A single attempt with no retry.
            try
            {
                rsps = null;
                request = null;
                request = (HttpWebRequest)WebRequest.Create(Uri);
                request.Credentials = credentials;
                request.Method = "PROPPATCH";
                request.ContentType = "text/xml";
                arr = Encoding.UTF8.GetBytes(body);
                request.ContentLength = arr.Length;
                stRqst = request.GetRequestStream();
                stRqst.Write(arr, 0, arr.Length);
                stRqst.Close();
                stRqst = null;
                rsps = (HttpWebResponse)request.GetResponse();
                if (rsps == null) throw new NullReferenceException();
                // For 207 every DAV:status must contain " 200 ", as in "HTTP/1.1 200 OK". Any
                // other status throws, and that exception is then wrapped by the general catch
                // below. Other success codes skip this check.
                if (rsps.StatusCode == (HttpStatusCode)207) // Multi-Status: a propstat per property
                {
                    stRspns = rsps.GetResponseStream();
                    bodyResponse = new XmlDocument();
                    bodyResponse.Load(stRspns);
                    stRspns.Close();
                    rsps.Close();
                    foreach (XmlNode status in bodyResponse.GetElementsByTagName("status", "DAV:"))
                        if (status.InnerText.IndexOf(" 200 ") < 0)
                            throw new Exception("Failed. update property. Uri " + Uri + ". Property name " + propName +
                                                     ". Property Value:" + propValue + ". Response Body: " + bodyResponse.InnerXml);
                }
                rsps.Close();
            }
            catch (WebException wEx)
            {
                request.Abort();
                HttpWebResponse wResp = (HttpWebResponse)wEx.Response;
                if (wResp == null)
                    throw (wEx);
                // Both branches throw the same wrapped exception; the 400 case also closes the
                // error response.
                switch (wResp.StatusCode)
                {
                    case HttpStatusCode.BadRequest:
                        wResp.Close();
                        throw new Exception("Failed to get XML response. Uri " + Uri + ". Request method " + request.Method, wEx);

                    default:
                        throw new Exception("Failed to get XML response. Uri " + Uri + ". Request method " + request.Method, wEx);
                }
            }
            catch (NullReferenceException nrEx)
            {
                // A null response is rethrown as is rather than wrapped.
                throw nrEx;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get XML response. Uri " + Uri + ". Request method " + request.Method, ex);
            }
        }
    }
}
