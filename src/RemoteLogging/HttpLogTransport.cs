using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// POSTs a batch to the Logging Service over HTTP and reads the answer. This is the
    /// default transport: TCP 443, the same port as ordinary HTTPS, which is the only
    /// outbound port an enterprise firewall passes by default in any direction.
    ///
    /// <para>It uses the framework's own networking - <c>HttpWebRequest</c>
    /// underneath - rather than embedding one. That is the point: every app already
    /// runs on it, so TLS, trusted roots and proxies keep behaving the way the host process
    /// is configured to behave. A logging client is usually the component that needs those
    /// most, because the network trouble it reports is often the network trouble it cannot
    /// itself get past.</para>
    /// </summary>
    public sealed class HttpLogTransport : ILogTransport
    {
        /// <summary>
        /// How much of a response body is read back, so a huge answer cannot turn the
        /// logging client into the thing that runs the host out of memory.
        /// </summary>
        private const int MaxBodyCharsToRead = 4 * 1024;

        private readonly string _userAgent;
        private readonly int _timeoutMs;

        /// <summary>Fifteen seconds: long enough for a congested link.</summary>
        public HttpLogTransport()
            : this(null, TimeSpan.FromSeconds(15))
        {
        }

        public HttpLogTransport(string userAgent, TimeSpan timeout)
        {
            _userAgent = SanitizeHeaderValue(userAgent);
            // TimeSpan milliseconds can be huge or NaN; clamping to 1 to 120 seconds keeps the int
            // cast in range.
            double ms = timeout.TotalMilliseconds;
            if (double.IsNaN(ms) || ms < 1000)
            {
                ms = 1000;
            }
            if (ms > 120_000)
            {
                ms = 120_000;
            }
            _timeoutMs = (int)ms;
        }

        /// <summary>
        /// Https, or http to a loopback address. The bearer token is the credential and
        /// http sends it in the clear, so any other http endpoint is refused rather than
        /// trusted.
        /// </summary>
        public static bool IsSafeEndpoint(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }
            // Scheme is compared ignoring case, so HTTPS is accepted as well as https.
            bool isHttps = string.Equals(
                uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool isLoopbackHttp = string.Equals(
                uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && uri.IsLoopback;
            return isHttps || isLoopbackHttp;
        }

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public LogSendResult Post(string url, string bearerToken, string jsonBody)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    return LogSendResult.NetworkFailure("invalid logging address");
                }
                if (!IsSafeEndpoint(uri))
                {
                    return LogSendResult.NetworkFailure(
                        "refused to send a token over an insecure connection");
                }

                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                // Timeout covers connect and GetResponse, and ReadWriteTimeout covers the streams;
                // both use the same clamped value.
                request.Timeout = _timeoutMs;
                request.ReadWriteTimeout = _timeoutMs;
                // A redirect is never followed: it is the signal a proxy is in the way,
                // and silently following it would repeat the token at another address.
                request.AllowAutoRedirect = false;
                if (_userAgent != null)
                {
                    request.UserAgent = _userAgent;
                }
                // A null token yields "Bearer " with nothing after it; the caller supplies the
                // credential.
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;

                // No BOM: the service would otherwise receive three bytes ahead of the opening
                // brace.
                byte[] body = Utf8NoBom.GetBytes(jsonBody ?? string.Empty);
                // Setting the length up front sends a fixed-length body rather than a chunked one.
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string text = ReadBody(response);
                    // A 2xx carries no error text; accepted is -1 when the body does not say.
                    return LogSendResult.FromHttp(
                        (int)response.StatusCode, null, ParseAccepted(text));
                }
            }
            catch (WebException ex)
            {
                // A non-2xx arrives as a WebException that still carries the response.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    // No response means no HTTP status; the WebExceptionStatus name becomes the
                    // error.
                    return LogSendResult.NetworkFailure(ex.Status.ToString());
                }
                using (response)
                {
                    string text = ReadBody(response);
                    // On failure no accepted count is parsed, so it is always -1 here.
                    return LogSendResult.FromHttp(
                        (int)response.StatusCode, ParseError(text), -1);
                }
            }
            catch (Exception ex)
            {
                // Transport failure. Only the exception type leaves here: the exception
                // message can have absorbed URLs, and the URL can carry a query-string
                // credential.
                return LogSendResult.NetworkFailure(ex.GetType().Name);
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return string.Empty;
                    }
                    // Bounded deliberately: a response stream is another program's output.
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        char[] buffer = new char[MaxBodyCharsToRead];
                        // ReadBlock fills the buffer unless the stream ends first; anything past
                        // 4096 chars is never read.
                        int read = reader.ReadBlock(buffer, 0, buffer.Length);
                        return new string(buffer, 0, read);
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static int ParseAccepted(string text)
        {
            try
            {
                // A truncated or empty body fails to parse and ends in the -1 fallback.
                JToken value = (JObject.Parse(text))["accepted"];
                if (value != null && value.Type == JTokenType.Integer)
                {
                    return (int)value;
                }
            }
            catch (Exception)
            {
                // Not a body of ours - the caller falls back to the entries sent.
            }
            return -1;
        }

        private static string ParseError(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string message = null;
            try
            {
                JToken value = (JObject.Parse(text))["error"];
                if (value != null && value.Type == JTokenType.String)
                {
                    message = (string)value;
                }
            }
            catch (Exception)
            {
                // Not JSON: fall through to the raw preview below.
            }
            if (message == null)
            {
                message = text.Trim();
            }
            // Capped at 300 chars so a long HTML error page does not fill the result.
            return message.Length > 300 ? message.Substring(0, 300) : message;
        }

        /// <summary>
        /// CR and LF throw inside .NET, and a header value is otherwise joined into the
        /// request verbatim. The caller here is the host process rather than an attacker,
        /// but one stray newline from anywhere would otherwise cost the whole client its
        /// telemetry.
        /// </summary>
        private static string SanitizeHeaderValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            string trimmed = value.Trim();
            var builder = new StringBuilder(trimmed.Length);
            foreach (char c in trimmed)
            {
                // Anything outside printable ASCII, CR and LF included, becomes '_', so the header
                // can never throw.
                builder.Append(c >= 0x20 && c <= 0x7E ? c : '_');
            }
            return builder.ToString();
        }
    }
}
