using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Turns one log call into a wire entry: context serialization and redaction,
    /// tags, the ambient scope fields, and the size caps.
    ///
    /// No I/O, no logger objects, no thread state of its own.
    ///
    /// Size policy: a context over 120,000 characters is omitted and message
    /// text is capped at 65,535 characters. While the serialized entry is still
    /// over budget, the context is dropped, then exception details are
    /// condensed, then the message is cut to 2,000 characters. An entry that
    /// still does not fit is dropped rather than shipped broken.
    /// </summary>
    internal sealed class LogEntryBuilder
    {
        internal const int MaxMessageChars = 65_535;
        internal const int MaxEntryBytes = 230_000;

        private const int MaxContextChars = 120_000;
        private const int MaxContextDepth = 24;
        private const int MaxTags = 20;
        private const int MaxTagChars = 255;
        private const int MaxTagLength = 64;
        private const int MaxIdentityChars = 200;
        private const int ShrunkMessageChars = 2_000;

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        private readonly string _applicationName;
        private readonly string _applicationVersion;
        private readonly string _defaultSource;
        private readonly LogRedactor _redactor;
        private readonly Func<DateTime> _utcNow;
        private readonly Func<string> _connectionType;
        private readonly Func<string> _broker;
        private readonly JsonSerializerSettings _settings;

        public LogEntryBuilder(string applicationName, string applicationVersion, string defaultSource,
            LogRedactor redactor, Func<DateTime> utcNow, Func<string> connectionType, Func<string> broker)
        {
            _applicationName = applicationName;
            _applicationVersion = applicationVersion;
            _defaultSource = defaultSource;
            _redactor = redactor;
            _utcNow = utcNow;
            _connectionType = connectionType;
            _broker = broker;

            _settings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Error = OnSerializationError,
            };
            // Enum context values travel as their names.
            _settings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
            _settings.Converters.Add(new ExceptionJsonConverter(_redactor.ScrubText));
        }

        /// <summary>yyyy-MM-dd'T'HH:mm:ss.fff'Z'.</summary>
        internal static string FormatTimestamp(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the entry's wire text, or <c>null</c> when the level name is
        /// unknown or the entry cannot fit even fully condensed.
        ///
        /// Context must be a fresh copy (callers copy containers, not object
        /// references). <paramref name="message"/> null falls back to the
        /// exception's own message text read at this instant — never a stored
        /// reference, so later mutation of the exception never reaches the wire.
        /// </summary>
        public PreparedEntry Build(RemoteLogLevel level, string source, string message,
            Exception exception, object context, string sourceLocation, IList<string> tags)
        {
            // An unknown level yields null before any clock, scope or provider is read, so a bad
            // level costs nothing and produces no entry.
            string wireLevel = RemoteLogLevels.ToWire(level);
            if (wireLevel == null)
                return null;

            // The clock is read once per entry; a provider returning Local or Unspecified time is
            // converted, so the stamp always ends in a true 'Z'.
            DateTime now = NowUtc();

            JObject entry = new JObject();
            entry["timestamp"] = FormatTimestamp(now);
            entry["logLevel"] = wireLevel;
            entry["message"] = BuildMessage(message, exception);
            entry["applicationName"] = _applicationName;
            SetIfPresent(entry, "applicationVersion", _applicationVersion);
            SetIfPresent(entry, "source", string.IsNullOrWhiteSpace(source) ? _defaultSource : source);
            SetIfPresent(entry, "sourceLocation", sourceLocation);

            // An open scope wins over the provider callbacks, so a nested operation can report a
            // different connection or broker than the process default.
            SetIfPresent(entry, "connectionType", LogConnectionTypes.Canonicalize(
                LogScope.CurrentConnectionType ?? Call(_connectionType)));
            SetIfPresent(entry, "broker", LogScope.CurrentBroker ?? Call(_broker));
            SetIfPresent(entry, "correlationId", LogScope.CurrentCorrelationId);

            JArray tagArray = BuildTags(tags);
            if (tagArray != null)
                entry["tags"] = tagArray;

            // The exception is shaped here, at build time, so the shipped text is whatever it
            // reads now and later mutation cannot alter the entry.
            JObject exceptionShape = ExceptionShape.From(exception, _redactor.ScrubText);
            if (exceptionShape != null)
                entry["exception"] = exceptionShape;

            JToken contextToken = BuildContext(context);
            if (contextToken != null)
                entry["context"] = contextToken;

            // Every field is set before the size check, because Finish measures the whole
            // serialized entry and shrinks only what is already present.
            return Finish(entry, level);
        }

        /// <summary>
        /// Serialization failures are confined to the offending value: the value
        /// becomes null and the rest of the object still ships.
        /// </summary>
        private static void OnSerializationError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
        {
            // The size-overflow signal is meant to reach Serialize's caller.
            if (args.ErrorContext.Error is EntryTooLargeException)
                return;
            // Marking every other error handled turns a failing getter or converter into a null
            // value instead of aborting the whole context.
            args.ErrorContext.Handled = true;
        }

        private DateTime NowUtc()
        {
            DateTime now = _utcNow();
            // Unspecified is treated by ToUniversalTime as local time, so a provider must return
            // Utc or Local for the stamp to be correct.
            return now.Kind == DateTimeKind.Utc ? now : now.ToUniversalTime();
        }

        /// <summary>
        /// Explicit message text wins. A blank message falls back to the exception's
        /// message, then its type name, then a placeholder — entries should carry
        /// recognizable text rather than quietly losing it. Scrubbed and capped.
        /// </summary>
        private string BuildMessage(string message, Exception exception)
        {
            string text = message;
            if (string.IsNullOrWhiteSpace(text))
            {
                // Reading Message can itself throw for some exception types; MessageOf swallows
                // that so message building never fails the entry.
                text = exception == null ? null : MessageOf(exception);
                if (string.IsNullOrWhiteSpace(text))
                    text = exception == null ? "(no message)" : exception.GetType().Name;
            }
            // Truncating before scrubbing bounds the regex work to at most 65,535 characters,
            // whatever the caller passes.
            text = Truncate(text, MaxMessageChars);
            text = _redactor.ScrubText(text);

            // Scrubbing may lengthen the text, so the cap is applied again.
            return Truncate(text, MaxMessageChars);
        }

        /// <summary>
        /// Context is serialized under a character ceiling; over the ceiling, or
        /// when serialization fails, a short "omitted" note ships instead.
        ///
        /// Non-object values are wrapped, objects are redacted field-by-field and
        /// then swept for token-shaped string values.
        /// </summary>
        private JToken BuildContext(object context)
        {
            if (context == null)
                return null;

            try
            {
                JToken token;
                // The bounded sink throws EntryTooLargeException once 120,000 characters are
                // written, and the handler above lets that one through to the catch below.
                string json = SerializeContext(context);
                using (StringReader text = new StringReader(json))
                using (JsonTextReader reader = new JsonTextReader(text))
                {
                    // Context is documented to carry strings: a stored date string
                    // ("2024-01-02T...", a date-only "2024-02-01") must keep its
                    // string-ness on the wire rather than being re-read as a date
                    // and risk re-emission in a different textual form.
                    reader.DateParseHandling = DateParseHandling.None;
                    token = JToken.Load(reader);
                }

                // A bare value such as 42 or "abc" becomes {"value":42}, so the wire context is
                // always an object.
                if (token.Type != JTokenType.Object)
                    token = new JObject { ["value"] = token };

                // Redaction runs on the parsed tree, not on live objects, so a getter that returns
                // different values cannot slip past the mask.
                return _redactor.RedactContext(token);
            }
            catch (EntryTooLargeException tooLarge)
            {
                return Omitted("context", tooLarge.Message);
            }
            catch (Exception failure)
            {
                // Only the exception type name is kept; its message could echo the very values
                // being serialized.
                return Omitted("context", "could not be serialized (" + failure.GetType().Name + ")");
            }
        }

        /// <summary>
        /// Serializes straight into a character sink that throws the instant the
        /// budget is crossed, so the walk over a huge context stops at the cap
        /// and never materializes the rest of it as a string.
        /// </summary>
        private string SerializeContext(object context)
        {
            // The sink is not disposed here because its text is read after the writer closes.
            BoundedTextWriter sink = new BoundedTextWriter(MaxContextChars);
            using (BoundedJsonWriter writer = new BoundedJsonWriter(sink, MaxContextDepth))
            {
                writer.Formatting = Newtonsoft.Json.Formatting.None;
                JsonSerializer.Create(_settings).Serialize(writer, context);
                writer.Flush();
            }
            return sink.ToString();
        }

        /// <summary>
        /// Enforces the entry size cap by escalating removal, highest value first.
        /// </summary>
        private PreparedEntry Finish(JObject entry, RemoteLogLevel level)
        {
            // Sizes are counted in UTF-8 bytes, not characters: 100,000 characters of non-ASCII
            // text can exceed the 230,000-byte cap.
            string text = entry.ToString(Newtonsoft.Json.Formatting.None);
            int bytes = Utf8.GetByteCount(text);

            // Context goes first: it is usually the largest field and the least needed to read the
            // entry.
            if (bytes > MaxEntryBytes && entry["context"] != null)
            {
                entry["context"] = Omitted("context", "entry exceeded the size limit");
                text = entry.ToString(Newtonsoft.Json.Formatting.None);
                bytes = Utf8.GetByteCount(text);
            }

            if (bytes > MaxEntryBytes && entry["exception"] != null)
            {
                entry["exception"] = Condense(entry["exception"] as JObject);
                text = entry.ToString(Newtonsoft.Json.Formatting.None);
                bytes = Utf8.GetByteCount(text);
            }

            if (bytes > MaxEntryBytes)
            {
                // Only 2,000 characters are kept, ending in the marker; e.g. 1,985 characters of
                // text followed by "... [truncated]".
                entry["message"] = Truncate((string)entry["message"], ShrunkMessageChars);
                text = entry.ToString(Newtonsoft.Json.Formatting.None);
                bytes = Utf8.GetByteCount(text);
            }

            // Null here means the entry is dropped; even 2,000 characters of message plus a
            // condensed exception and capped identity fields did not fit.
            return bytes <= MaxEntryBytes ? new PreparedEntry(text, bytes, level) : null;
        }

        private static JObject Condense(JObject exception)
        {
            JObject condensed = new JObject();
            if (exception == null)
                return condensed;

            JToken type = exception["type"];
            // The type is cloned because a token that already has a parent cannot be attached to a
            // second object.
            if (type != null)
                condensed["type"] = type.DeepClone();

            JToken message = exception["message"];
            if (message != null && message.Type == JTokenType.String)
                condensed["message"] = Truncate((string)message, ShrunkMessageChars);

            condensed["sdkNote"] = "exception details omitted: entry exceeded the size limit";
            return condensed;
        }

        private static JObject Omitted(string what, string reason)
        {
            return new JObject { ["sdkNote"] = what + " omitted: " + reason };
        }

        /// <summary>
        /// Caps count and total length and makes each tag a safe identifier.
        /// </summary>
        private static JArray BuildTags(IList<string> tags)
        {
            if (tags == null || tags.Count == 0)
                return null;

            JArray result = new JArray();
            int totalChars = 0;

            foreach (string raw in tags)
            {
                string cleaned = CleanTag(raw);
                if (cleaned == null)
                    continue;
                // The count check runs after cleaning, so blank tags never use up one of the 20
                // slots.
                if (result.Count >= MaxTags)
                    break;
                // The loop stops at the first tag that would pass 255 total characters, and later
                // shorter tags are not tried.
                if (totalChars + cleaned.Length > MaxTagChars)
                    break;

                result.Add(cleaned);
                totalChars += cleaned.Length;
            }

            return result.Count > 0 ? result : null;
        }

        private static string CleanTag(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            string trimmed = raw.Trim();
            // Truncation happens before substitution and each character maps to exactly one, so a
            // tag never exceeds 64 characters.
            if (trimmed.Length > MaxTagLength)
                trimmed = trimmed.Substring(0, MaxTagLength);

            // Anything outside the safe alphabet becomes an underscore, so the
            // cleaned tag stays a safe identifier no matter the input.
            StringBuilder safe = new StringBuilder(trimmed.Length);
            foreach (char c in trimmed)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                          (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_';
                safe.Append(ok ? c : '_');
            }
            return safe.ToString();
        }

        private static void SetIfPresent(JObject entry, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            string cleaned = value.Trim();
            if (cleaned.Length > MaxIdentityChars)
                cleaned = cleaned.Substring(0, MaxIdentityChars);
            entry[name] = cleaned;
        }

        private static string Call(Func<string> provider)
        {
            if (provider == null)
                return null;
            try
            {
                // A throwing provider yields no field rather than losing the whole log call.
                return provider();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string MessageOf(Exception exception)
        {
            try
            {
                return exception.Message;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Truncate(string text, int max)
        {
            if (text == null || text.Length <= max)
                return text;
            const string Marker = "... [truncated]";
            int head = max - Marker.Length;
            // When max is 15 or less the marker cannot fit, so a plain cut to max is returned.
            return head > 0 ? text.Substring(0, head) + Marker : text.Substring(0, max);
        }
    }

    /// <summary>
    /// Redacts structured log context before it becomes log-entry JSON <c>context</c>.
    ///
    /// Besides key-based masking, token-shaped string values (JWTs, Bearer
    /// tokens, sensitive header lines) are masked anywhere in values.
    /// </summary>
    public sealed class LogRedactor
    {
        /// <summary>Replacement for masked values.</summary>
        public const string Mask = "[REDACTED]";

        /// <summary>
        /// Key matching is case-insensitive: a key is normalized to lower-case
        /// letters and digits (separators removed), then matched against the
        /// lists below.
        /// </summary>
        private static readonly string[] SensitiveFragments =
        {
            "password", "passwd", "passphrase", "secret", "token", "apikey",
            "authorization", "credential", "privatekey", "cookie", "bearer", "jwt"
        };

        /// <summary>
        /// Exact-only names like "pin" or "pan" would mask innocent keys such as "spinner" or
        /// "company" if matched as fragments.
        /// </summary>
        private static readonly string[] SensitiveExact =
        {
            "pwd", "pin", "ssn", "cvv", "cvc", "otp", "socialsecuritynumber"
        };

        private static readonly string[] LastFourFragments =
        {
            "accountnumber", "acctnumber", "accountno", "acctno",
            "cardnumber", "cardno", "creditcard", "iban", "routingnumber"
        };

        private static readonly string[] LastFourExact = { "pan" };

        /// <summary>Regex evaluation budget.</summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        private static readonly Regex JwtPattern = new Regex(
            @"eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]*",
            RegexOptions.CultureInvariant, RegexTimeout);

        private static readonly Regex BearerPattern = new Regex(
            @"\bBearer\s+[A-Za-z0-9\-._~+/]{8,}=*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

        /// <summary>
        /// The lookbehind keeps "xauthorization:" from matching while still catching
        /// "Authorization:" at line start or after a space; the whole rest of the line is masked.
        /// </summary>
        private static readonly Regex HeaderLinePattern = new Regex(
            @"(?<![A-Za-z0-9_.\-])(?<k>(?:proxy-)?authorization[""']?[ \t]*[:=][ \t]*|(?:set-)?cookie[""']?[ \t]*[:=][ \t]*)[^\r\n]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

        /// <summary>
        /// The lazy prefix lets keys like "refresh_token=" or "db.password:" match; quoted values
        /// are masked as a whole, up to their closing quote, and a value already masked is matched
        /// whole, so text scrubbed twice comes out the same.
        /// </summary>
        private static readonly Regex KeyValuePattern = new Regex(
            @"(?<![A-Za-z0-9_.\-])(?<k>[A-Za-z0-9_.\-]*?(?:password|passwd|passphrase|secret|token|apikey|api_key|api-key|credential|privatekey|private_key|private-key)[A-Za-z0-9_.\-]*[""']?[ \t]*[:=][ \t]*)(?:""[^""\r\n]*""|'[^'\r\n]*'|\[REDACTED\]|[^\s,;&""'}\]]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);

        private static readonly Regex SsnPattern = new Regex(
            @"(?<!\d)\d{3}-\d{2}-\d{4}(?!\d)",
            RegexOptions.CultureInvariant, RegexTimeout);

        /// <summary>
        /// 15 or 16 digits beginning 3-6 with optional single spaces or dashes between them; the
        /// lookarounds stop a match in the middle of a longer digit run.
        /// </summary>
        private static readonly Regex CardPattern = new Regex(
            @"(?<![\d\-])[3-6](?:[ \-]?\d){14,15}(?![\d\-])",
            RegexOptions.CultureInvariant, RegexTimeout);

        private enum KeyMode
        {
            Keep,
            Mask,
            MaskKeepLastFour
        }

        private static readonly LogRedactor DefaultInstance = new LogRedactor(null, null);

        private readonly string[] _extraFragments;
        private readonly Func<JToken, JToken> _hook;

        /// <summary>
        /// <paramref name="additionalSensitiveKeys"/> (e.g. configured redact
        /// keys) add fragment entries, same matching semantics as the built-ins.
        /// <paramref name="customHook"/> is the product policy hook, applied to
        /// every context object after the key pass.
        /// </summary>
        public LogRedactor(IEnumerable<string> additionalSensitiveKeys, Func<JToken, JToken> customHook)
        {
            List<string> extras = new List<string>();
            if (additionalSensitiveKeys != null)
            {
                foreach (string key in additionalSensitiveKeys)
                {
                    string normalized = Normalize(key);
                    if (normalized.Length > 0)
                        extras.Add(normalized);
                }
            }
            _extraFragments = extras.ToArray();
            _hook = customHook;
        }

        /// <summary>A plain instance — built-in rules only. Stateless and thread-safe.</summary>
        public static LogRedactor Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>True if the key name alone indicates a secret.</summary>
        public bool IsSensitiveKey(string key)
        {
            return ModeFor(key) != KeyMode.Keep;
        }

        /// <summary>
        /// Redacts every property value whose key indicates a secret, recursively,
        /// then runs the product hook over the whole object. Returns the given
        /// container (redaction is in place); non-containers come back unchanged
        /// unless the hook returns a different value. On any internal failure the
        /// context is locked down to a marker object rather than passed through.
        /// </summary>
        public JToken RedactContext(JToken context)
        {
            if (context == null)
                return null;
            try
            {
                JToken result = Walk(context, 0);
                Func<JToken, JToken> hook = _hook;
                if (hook != null)
                    result = hook(result);
                return result;
            }
            catch (Exception)
            {
                // When redaction fails, nothing of the original context is returned, since a
                // partially walked tree could still hold secrets.
                return new JObject { ["redactionFailed"] = true };
            }
        }

        /// <summary>
        /// Applies the text-shape rules (JWTs, Bearer tokens, sensitive header
        /// lines, secret key=value fragments, SSN/card-shaped digits) to raw text
        /// such as an exception message. Deliberately not key-aware: this is for
        /// text that could contain secrets anywhere.
        /// </summary>
        public string ScrubText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            try
            {
                // JWT and Bearer run before the key=value rule so a token string is replaced whole
                // rather than partly masked after "token=".
                string scrubbed = JwtPattern.Replace(text, Mask);
                scrubbed = BearerPattern.Replace(scrubbed, "Bearer " + Mask);
                scrubbed = HeaderLinePattern.Replace(scrubbed, "${k}" + Mask);
                scrubbed = KeyValuePattern.Replace(scrubbed, "${k}" + Mask);
                scrubbed = SsnPattern.Replace(scrubbed, Mask);
                scrubbed = CardPattern.Replace(scrubbed, MaskCardIfValid);
                return scrubbed;
            }
            catch (Exception)
            {
                // If a regex times out or fails, the entire text is masked instead of returning
                // unscrubbed text.
                return Mask;
            }
        }

        /// <summary>
        /// Depth-limited recursive walk. Walks the tree as data rather than
        /// recursing through serializer objects, so self-referential context
        /// objects cannot cause unbounded recursion here.
        /// </summary>
        private const int MaxDepth = 32;

        private JToken Walk(JToken token, int depth)
        {
            if (token == null)
                return null;

            // Depth counts from the context root; beyond 32 levels the subtree is replaced, not
            // walked.
            if (depth > MaxDepth)
                return new JValue("[TRUNCATED]");

            JObject obj = token as JObject;
            if (obj != null)
            {
                // The properties are copied to a list because assigning property.Value while
                // enumerating the live collection would invalidate the enumerator.
                foreach (JProperty property in obj.Properties().ToList())
                {
                    JToken value = property.Value;
                    JToken replacement;
                    switch (ModeFor(property.Name))
                    {
                        case KeyMode.Mask:
                            replacement = new JValue(Mask);
                            break;
                        case KeyMode.MaskKeepLastFour:
                            replacement = MaskKeepingLastFour(value);
                            break;
                        default:
                            replacement = Walk(value, depth + 1);
                            break;
                    }
                    // The assignment happens only on change, so unchanged subtrees keep their
                    // identity and are not re-parented.
                    if (!ReferenceEquals(replacement, value))
                        property.Value = replacement;
                }
                return obj;
            }

            JArray array = token as JArray;
            if (array != null)
            {
                for (int i = 0; i < array.Count; i++)
                {
                    JToken item = array[i];
                    JToken replacement = Walk(item, depth + 1);
                    if (!ReferenceEquals(replacement, item))
                        array[i] = replacement;
                }
                return array;
            }

            // Leaf string values get the text-shape pass too: a JWT stored under an
            // innocuous key ("debugInfo") is caught by its shape, not its key.
            JValue leaf = token as JValue;
            if (leaf != null && leaf.Type == JTokenType.String)
            {
                string current = leaf.Value as string;
                string scrubbed = ScrubText(current);
                if (!string.Equals(current, scrubbed, StringComparison.Ordinal))
                    return new JValue(scrubbed);
            }

            return token;
        }

        private static JToken MaskKeepingLastFour(JToken token)
        {
            JValue leaf = token as JValue;
            if (leaf == null)
                return new JValue(Mask);

            // A null value stays null rather than becoming a masked placeholder.
            if (leaf.Type == JTokenType.Null)
                return token;

            string digits = Convert.ToString(leaf.Value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(digits))
                return new JValue(Mask);
            if (digits.Length <= 4)
                return new JValue(Mask);

            // Non-digit characters count toward the masked length too: "1234-5678" becomes
            // "*****5678".
            return new JValue(new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4));
        }

        private KeyMode ModeFor(string key)
        {
            string normalized = Normalize(key);
            if (normalized.Length == 0)
                return KeyMode.Keep;

            // Extra configured keys are matched as fragments, so "acct" would also mask "account"
            // and "acctNumber" outright instead of keeping the last four.
            if (_extraFragments.Length > 0 && ContainsAny(normalized, _extraFragments))
                return KeyMode.Mask;

            if (Array.IndexOf(SensitiveExact, normalized) >= 0 || ContainsAny(normalized, SensitiveFragments))
                return KeyMode.Mask;

            // Mask rules are checked first, so "cardToken" is fully masked rather than keeping its
            // last four.
            if (Array.IndexOf(LastFourExact, normalized) >= 0 || ContainsAny(normalized, LastFourFragments))
                return KeyMode.MaskKeepLastFour;

            return KeyMode.Keep;
        }

        private static bool ContainsAny(string haystack, string[] needles)
        {
            foreach (string needle in needles)
            {
                if (haystack.IndexOf(needle, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        private static string Normalize(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            StringBuilder sb = new StringBuilder(key.Length);
            foreach (char c in key)
            {
                // Separators are dropped, so "API_Key", "api-key" and "apiKey" all normalize to
                // "apikey".
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Masks the card-shaped match only when its digits pass the Luhn check,
        /// so arbitrary embedded digit runs (order numbers, row ids) are left
        /// alone.
        /// </summary>
        private static string MaskCardIfValid(Match match)
        {
            StringBuilder digits = new StringBuilder(match.Value.Length);
            foreach (char c in match.Value)
            {
                if (c >= '0' && c <= '9')
                    digits.Append(c);
            }
            string candidate = digits.ToString();
            // The pattern allows 15 or 16 digits, so this check only guards against a match with a
            // different count.
            if (candidate.Length < 15 || candidate.Length > 16)
                return match.Value;

            return PassesLuhn(candidate) ? Mask : match.Value;
        }

        private static bool PassesLuhn(string digits)
        {
            int sum = 0;
            bool doubleIt = false;
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                int digit = digits[i] - '0';
                if (doubleIt)
                {
                    digit *= 2;
                    if (digit > 9)
                        digit -= 9;
                }
                sum += digit;
                doubleIt = !doubleIt;
            }
            // Example: 4111111111111111 sums to 30 under this scheme, which passes, so it is
            // masked.
            return sum % 10 == 0;
        }
    }
}
