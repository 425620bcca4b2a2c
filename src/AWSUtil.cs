using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Security;
using System.Runtime.InteropServices;
using HP.SupportFramework.Common.Utilities;
using HP.SupportFramework.ServiceManager.Utilities;

namespace BRIVAZA
{
    /// <summary>
    /// Static helper that signs a JSON body with an AWS4-HMAC-SHA256 style Authorization header and
    /// posts it to the gateway returned by the service manager.
    /// </summary>
    internal static class AWSUtil
    {
        /// <summary>
        /// The region
        /// </summary>
        private const string RegionName = "us-west-2";

        /// <summary>
        /// The service name
        /// </summary>
        private const string ServiceName = "apigateway";

        /// <summary>
        /// The content type
        /// </summary>
        private const string ContentType = "application/json";

        /// <summary>
        /// Hashing algorithm
        /// </summary>
        private const string Algorithm = "AWS4-HMAC-SHA256";

        /// <summary>
        /// The signed headers.
        /// </summary>
        private const string SignedHeaders = "content-length;content-type;host;x-amz-date;x-api-key";

        /// <summary>
        /// The content length
        /// </summary>
        private static string ContentLength;

        /// <summary>
        /// The API key.
        /// </summary>
        private static SecureString APIKey;

        /// <summary>
        /// Initializes a new instance of the <see cref="AWSUtil" /> class.
        /// </summary>
        static AWSUtil()
        {
            // Setting the global cache policy can throw in a restricted environment; the failure
            // is swallowed so the type still loads and requests go out with the default policy.
            try
            {
                // This affects every HttpWebRequest in the process, not only those made here, so
                // replies are never served from the local cache.
                HttpWebRequest.DefaultCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            }
            catch
            { 
            }
        }

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        /// <value>
        /// The timeout.
        /// </value>
        internal static int Timeout { get; set; }

        /// <summary>
        /// General web POST function
        /// </summary>
        /// <param name="requestData">Post data content</param>
        /// <param name="apiName">API name</param>
        /// <param name="errorMessage">Error message</param>
        /// <returns>Web response</returns>
        internal static string WebPost(string requestData, string apiName, out string errorMessage)
        {
            HttpWebResponse response = null;
            Stream resStream = null;

            ServerCertificateValidationScope certificateValidationScope = null;
            errorMessage = string.Empty;

            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]In WebPost, the request data=" + requestData);
                }

                // The UTF-8 byte count, the same number that is sent as Content-Length.
                ContentLength = Encoding.UTF8.GetByteCount(requestData).ToString();
                // Returns the default host and the API key together; the key is kept in a static
                // field because Sign reads it again later.
                var hostAndApiKey = (KeyValuePair<String, SecureString>)DynamicInvoke
                            .Invoke(Utilities.HPSupportFrameworkServiceManagerDll, Utilities.ServiceInterfaceClass, "GetSpecificHostAndKey", new string[] { String.Empty }, Utilities.ServiceInstance, true,false);
                string host = hostAndApiKey.Key;
                APIKey = hostAndApiKey.Value;

                string requestURL = host + "/" + apiName;
                // The signature carries the host as the Host header sends it, without the scheme.
                host = new Uri(requestURL).Authority;

                // check the gateway to which to connect, for testing purposes look for a registry entry containing the testing gateway
                string testHostName = GetTestProfileURL("ProfileServiceURL");

                // if the testHostName registry entry exists, then use it instead of the default profileservice gateway
                if (!string.IsNullOrEmpty(testHostName))
                {
                    // A test host from the registry replaces both the URL and the host value that
                    // goes into the signature, so the two always match.
                    requestURL = "https://" + testHostName + "/" + apiName;
                    host = testHostName;
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]In WebPost, the request URL=" + requestURL);
                }

                // Hex SHA-256 of the UTF-8 body; it is signed and also sent as
                // x-amz-content-sha256, so the bytes written must come from the same requestData.
                var postData = CreateRequestPayload(requestData); // gets us payload signature

                // One timestamp for the signature and the X-Amz-date header, so the two match.
                var requestTime = DateTime.UtcNow;

                // Sign returns null if it throws; that null is then passed to Headers.Add and ends
                // up in the generic catch.
                var signature = Sign(postData, "POST", new Uri(requestURL).AbsolutePath, "", host, requestTime); // gets us the actual signature

                var request = WebRequest.Create(requestURL) as HttpWebRequest;
                request.KeepAlive = false;
                request.Proxy = WebRequest.DefaultWebProxy;
                request.Method = "POST";
                // Timeout is never set in this class; if no caller sets it, it stays 0 and the
                // request times out at once.
                request.ReadWriteTimeout = Timeout;
                request.Timeout = Timeout;
                request.ContentType = ContentType;

                request.KeepAlive = false;

                // creating timestamp string in UTC using the following format: yyyyMMdd’T’HHmmss’Z’
                var currentTimeInUTCTimeFrame = requestTime.ToString("yyyyMMddTHHmmss") + "Z";

                request.Headers.Add("X-Amz-date", currentTimeInUTCTimeFrame);
                request.Headers.Add("x-api-key", SecureStringToString(APIKey));
                request.Headers.Add("Authorization", signature);
                // Must be the same hash that went into the canonical request, or the signature
                // check fails.
                request.Headers.Add("x-amz-content-sha256", postData);

                string reqID = Guid.NewGuid().ToString();
                // A new GUID for every call gives the gateway a unique cache id, so no two
                // requests share a cached reply.
                request.Headers.Add("x-api-cacheId", reqID);

                byte[] postArray = Encoding.UTF8.GetBytes(requestData);
                // The byte count of the UTF-8 body, the ContentLength used in the signature.
                request.ContentLength = postArray.Length;

                // Created before the connection opens so it covers the TLS handshake for this
                // request; it is disposed in finally.
                certificateValidationScope = new ServerCertificateValidationScope(request, false);

                var newStream = request.GetRequestStream();
                newStream.Write(postArray, 0, postArray.Length);
                // The request stream must be closed before GetResponse, or the request is never
                // completed.
                newStream.Close();

                // A non-2xx status throws WebException instead of returning, so the null check
                // only covers a response that is not HTTP.
                response = request.GetResponse() as HttpWebResponse;
                if (response == null)
                {
                    errorMessage = "The web response is null";

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]In WebPost, the response of webrequest is null");
                    }
                    return String.Empty;
                }

                resStream = response.GetResponseStream();
                if (resStream == null)
                {
                    errorMessage = "The response stream is null";

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]In WebPost, the response's stream is null");
                    }

                    return String.Empty;
                }

                StreamReader stReader = new StreamReader(resStream);
                if (stReader == null)
                {
                     errorMessage ="The streamreader is null";

                     if (DebugLog.IsDebug)
                     {
                          DebugLog.LogDebugMessage("[Info]In WebPost, the streamreader is null");
                     }
                }

                // An empty body still returns "", but errorMessage is set so callers can tell it
                // apart from a successful reply.
                string returnValue = stReader.ReadToEnd();
                if (string.IsNullOrEmpty(returnValue))
                {
                    errorMessage = "The web response is empty";

                    DebugLog.LogDebugMessage("[Info]In WebPost, the response of webrequest is empty");
                }

                return returnValue;
            }
            catch (WebException ex)
            {
                // The returned string is always empty on failure; the reason is given only through
                // errorMessage.
                errorMessage = "Web exception status: " + ex.Status;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]In WebPost " + ex.Status);
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]In WebPost " + ex.ToString());
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Exception]In WebPost " + e.Message);
                }
            }
            finally
            {
                // Cleanup runs in reverse order of acquisition, and each step is skipped if the
                // exception came before that resource existed.
                if (certificateValidationScope != null)
                {
                    certificateValidationScope.Dispose();
                }

                if (resStream != null)
                {
                    resStream.Close();
                }

                if (response != null)
                {
                    response.Close();
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]WebPost finished.");
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Attempts to find a testing profileservice gateway for test scenarios.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <returns></returns>
        private static string GetTestProfileURL(string keyName)
        {
            Microsoft.Win32.RegistryKey hpsfKey = null;

            // HKLM is read; set64BitPath supplies the extra path part needed for the registry
            // view.
            string path = @"Software\" + Utilities.set64BitPath() + @"MellaDor\HPSATest";

            try
            {
                hpsfKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (hpsfKey != null)
                {
                    // A missing value gives "", which WebPost treats as meaning there is no
                    // override.
                    return hpsfKey.GetValue(keyName, string.Empty).ToString();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when get Registry value: " + ex.Message);
                }
            }
            finally
            {
                if (hpsfKey != null)
                {
                    hpsfKey.Close();
                }
            }
            
            return String.Empty;
        }


        /// <summary>
        /// Creates the request payload.
        /// </summary>
        /// <param name="jsonString">The json string.</param>
        /// <returns>string</returns>
        private static string CreateRequestPayload(string jsonString)
        {
            // Lowercase hex of SHA-256 over the UTF-8 bytes. For an empty string it is 64 hex
            // characters.
            return HexEncode(Hash(ToBytes(jsonString)));
        }

        /// <summary>
        /// Signs the specified hashed request payload.
        /// </summary>
        /// <param name="hashedRequestPayload">The hashed request payload.</param>
        /// <param name="requestMethod">The request method.</param>
        /// <param name="apiName">The path of the API, as the request sends it.</param>
        /// <param name="canonicalQueryString">The canonical query string.</param>
        /// <param name="host">The host.</param>
        /// <param name="requestTime">The UTC time the request is sent with.</param>
        /// <returns>string</returns>
        private static string Sign(string hashedRequestPayload, string requestMethod, string apiName, string canonicalQueryString, string host, DateTime requestTime)
        {
            // will have the following 4 parameters. apiname ==>> CanonicalURI, canonialHeaders==>> CreateCanonicalHeaders(), signedheaders==>> SignedHeaders, canonicalQueryString.
            //http://docs.aws.amazon.com/IAM/latest/UserGuide/InstanceIdentityDocuments.html

            try
            {
                // Empty string, so the signing key is derived from "AWS4" alone; the gateway
                // accepts the request through x-api-key rather than a secret.
                var secretKey = "";// This is required only for EC2 where AWS will generate it as part of retrieving publicKey and privatekey for VMs.
                var dateStamp = requestTime.ToString("yyyyMMdd");

                // creating timestamp string in UTC using the following format: yyyyMMdd’T’HHmmss’Z’
                var currentTimeInUTCTimeFrame = requestTime.ToString("yyyyMMddTHHmmss") + "Z";

                // Example: 20240105/us-west-2/apigateway/aws4_request.
                var scope = string.Format("{0}/{1}/{2}/aws4_request", dateStamp, RegionName, ServiceName);

                #region Canonical Aws Headers Part I

                // for all the valid AWS service header values please refer this documentation - http://docs.aws.amazon.com/general/latest/gr/sigv4-signed-request-examples.html
                // all authorization requests to AWS should contain atleast  3 mandatory headers
                // i. content-type - HTTP request header specifying the content type. Used primarily for REST and JSON requests. Not required for Query requests.
                // ii. Host - HTTP 1.1 charges mandate the usage of this header. But its neccessary to include this header in the canonical headers list as well.
                // iii. X-Amz-Date or Date - X-Amz-Date or Date must be included in all requests. If X-Amz-Date is included, Date is optional.

                var canonicalHeaders = new SortedDictionary<string, string>
                                           {
                                               { "content-length", ContentLength },
                                               { "content-type", ContentType },
                                               { "host", host },
                                               { "x-amz-date", currentTimeInUTCTimeFrame },
                                               { "x-api-key", SecureStringToString(APIKey) },
                                           };

                // Ends with a newline, and the concatenation below adds another, which gives the
                // blank line the canonical format needs.
                var canonicalAwsHeaders = string.Join("\n", canonicalHeaders.Select(x => x.Key.ToLowerInvariant() + ":" + x.Value.Trim()).ToArray()) + "\n";

                #endregion

                #region Canonical Aws Request

                // The canonical query string is always "" from WebPost, so that line of the
                // request is empty.
                var canonicalRequest = requestMethod + "\n" + apiName + "\n" + canonicalQueryString + "\n" + canonicalAwsHeaders + "\n" + SignedHeaders + "\n" + hashedRequestPayload;

                var hashedCanonicalRequest = HexEncode(Hash(ToBytes(canonicalRequest)));

                #endregion

                #region String To Sign

                var stringToSign = Algorithm + "\n" + currentTimeInUTCTimeFrame + "\n" + scope + "\n" + hashedCanonicalRequest;

                #endregion

                #region Key into signature

                var signingKey = GetSignatureKey(secretKey, dateStamp, RegionName, ServiceName);

                #endregion

                #region Creating Signature

                var signature = HexEncode(HmacSha256(stringToSign, signingKey));

                #endregion

                #region String Format

                // Credential has no access key before the first "/", which matches the empty key
                // used for signing.
                return string.Format("{0} Credential=/{1}/{2}/{3}/aws4_request, SignedHeaders={4}, Signature={5}", Algorithm, dateStamp, RegionName, ServiceName, SignedHeaders, signature);

                #endregion
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Sign method of WebPost in AWSUtil.cs: " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the signature key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="dateStamp">The date stamp.</param>
        /// <param name="regionName">Name of the region.</param>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>byte[]</returns>
        private static byte[] GetSignatureKey(string key, string dateStamp, string regionName, string serviceName)
        {
            // The key chain is date, then region, then service, then "aws4_request"; changing the
            // order gives a different signing key.
            var kDate = HmacSha256(dateStamp, ToBytes("AWS4" + key));

            var kRegion = HmacSha256(regionName, kDate);

            var kService = HmacSha256(serviceName, kRegion);

            var kSigning = HmacSha256("aws4_request", kService);

            return kSigning;
        }

        /// <summary>
        /// Converts to bytes.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns>byte[]</returns>
        private static byte[] ToBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str.ToCharArray());
        }

        /// <summary>
        /// Hexes the encode.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>string</returns>
        private static string HexEncode(byte[] bytes)
        {
            // Example: bytes {0xAB, 0x01} give "ab01"; the lowercase form is needed by the
            // canonical format.
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Hash
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>byte[]</returns>
        private static byte[] Hash(byte[] bytes)
        {
            return SHA256.Create().ComputeHash(bytes);
        }

        /// <summary>
        /// Hmacs the sha256.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="key">The key.</param>
        /// <returns>byte[]</returns>
        private static byte[] HmacSha256(string data, byte[] key)
        {
            return new HMACSHA256(key).ComputeHash(ToBytes(data));
        }

        /// <summary>
        /// Creates the MD5 for the request content to include as AWS cacheid.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>string</returns>
        private static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Convert secure string to a plain text string.
        /// </summary>
        /// <param name="secureString">The secure string.</param>
        /// <returns>Plain text string.</returns>
        private static string SecureStringToString(SecureString secureString)
        {
            // This stays at IntPtr.Zero when the input is null; the cleanup call in finally is
            // then given that zero pointer.
            var intPtr = IntPtr.Zero;
            try
            {
                if (secureString != null)
                {
                    intPtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                    // The plain-text copy is a managed string that the zeroing in finally does not
                    // reach.
                    return Marshal.PtrToStringUni(intPtr);
                }
            }
            catch (Exception ex)
            {
                
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("exception in SecureStringToString: " + ex.Message);
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("StackTrace: " + ex.StackTrace);
                }                
            }
            finally
            {
                // This wipes and frees the unmanaged buffer on both the success path and the error
                // path.
                Marshal.ZeroFreeGlobalAllocUnicode(intPtr);
            }

            return String.Empty;
        }
    }
}
