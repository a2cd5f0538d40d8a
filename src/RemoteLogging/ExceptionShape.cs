using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Turns an exception into the shape the Logging Service expects under a log
    /// entry's <c>exception</c> field. This type and <see cref="ExceptionJsonConverter"/>
    /// keep every exception written by this library in one normalized shape.
    /// </summary>
    public static class ExceptionShape
    {
        /// <summary>Real apps have deep stacks; this bounds a pathological one.</summary>
        private const int MaxFrames = 100;

        /// <summary>How far aggregate / nested exceptions are unrolled.</summary>
        private const int MaxChainDepth = 8;

        /// <summary>
        /// Applied before scrubbing, so a secret straddling the cut point can be split and survive
        /// redaction only partly.
        /// </summary>
        private const int MaxMessageChars = 4000;

        /// <summary>An aggregate with hundreds of inner exceptions is rare, but bounded.</summary>
        private const int MaxChildren = 20;

        /// <summary>
        /// Shapes <paramref name="exception"/> for an entry's <c>exception</c> field, or
        /// <c>null</c> when there is nothing to log.
        ///
        /// <para>Default <see cref="Exception.Message"/>s are not trusted to avoid
        /// secrets, and <paramref name="scrubText"/> is where redaction (into keys the
        /// caller designated as sensitive) enters - because a message has no key. A
        /// <c>WebException</c> whose 401 body embedded the rejected credential is the
        /// motivating case: logged by value that is a working secret in the log store.</para>
        /// </summary>
        public static JObject From(Exception exception, Func<string, string> scrubText)
        {
            // A null exception yields null, which the converter writes as JSON null.
            if (exception == null)
            {
                return null;
            }
            try
            {
                // A fresh list per call: the cycle guard only spans one exception tree.
                return Build(exception, scrubText, 0, new List<Exception>());
            }
            catch (Exception)
            {
                // Any failure while shaping still leaves the type, so the entry keeps some trace
                // of the failure.
                return new JObject { ["type"] = SafeTypeName(exception) };
            }
        }

        /// <summary>
        /// <see cref="From(Exception, Func{string, string})"/> with no redaction.
        /// Exceptions built from framework or application types only - never one whose
        /// message could have absorbed request or response content.
        /// </summary>
        public static JObject From(Exception exception)
            => From(exception, null);

        // Kept separate from From so the recursion can carry the ancestry. This makes sure
        // we don't log the same exception repeatedly.  It's unlikely to have the same
        // exception twice in a single message.  But if it happens it's about zero cost to
        // detect that.
        private static JObject Build(
            Exception exception, Func<string, string> scrubText, int depth, List<Exception> seen)
        {
            // Added before recursing so a child that points back at an ancestor is skipped, not
            // walked forever.
            seen.Add(exception);

            var shape = new JObject();
            shape["type"] = SafeTypeName(exception);

            // Truncation happens first, so scrubText never sees more than MaxMessageChars plus the
            // marker.
            string message = Limit(SafeMessage(exception), MaxMessageChars);
            if (message != null && scrubText != null)
            {
                message = scrubText(message);
            }
            if (message != null)
            {
                shape["message"] = message;
            }

            JArray frames = Frames(exception);
            if (frames != null)
            {
                shape["stackTrace"] = frames;
            }
            AddExtras(shape, exception);

            // Depth counts from zero at the root, so at most MaxChainDepth + 1 levels are written.
            if (depth >= MaxChainDepth)
            {
                // The flag is set only when something was really cut off, not on every leaf at the
                // limit.
                if (HasChildren(exception))
                {
                    shape["innerExceptionsOmitted"] = true;
                }
                return shape;
            }

            if (exception is AggregateException aggregate)
            {
                var children = new JArray();
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    // Null and repeated children are skipped before the cap check, so they do not
                    // use up any of the MaxChildren slots.
                    if (inner != null && !seen.Contains(inner))
                    {
                        // Further children are dropped silently; unlike frames, no omitted count
                        // is written.
                        if (children.Count >= MaxChildren)
                        {
                            break;
                        }
                        children.Add(Build(inner, scrubText, depth + 1, seen));
                    }
                }
                if (children.Count > 0)
                {
                    shape["innerExceptions"] = children;
                }
            }
            else if (exception.InnerException != null && !seen.Contains(exception.InnerException))
            {
                shape["innerException"] =
                    Build(exception.InnerException, scrubText, depth + 1, seen);
            }

            // This runs after the inner-exception branch, so a type-load exception can carry both
            // innerException and loaderExceptions.
            if (exception is System.Reflection.ReflectionTypeLoadException typeLoad
                && typeLoad.LoaderExceptions != null)
            {
                var loaders = new JArray();
                foreach (Exception loader in typeLoad.LoaderExceptions)
                {
                    if (loader != null && !seen.Contains(loader))
                    {
                        if (loaders.Count >= MaxChildren)
                        {
                            break;
                        }
                        loaders.Add(Build(loader, scrubText, depth + 1, seen));
                    }
                }
                if (loaders.Count > 0)
                {
                    shape["loaderExceptions"] = loaders;
                }
            }

            return shape;
        }

        /// <summary>
        /// Decides only whether to write innerExceptionsOmitted; loader exceptions are not counted
        /// here.
        /// </summary>
        private static bool HasChildren(Exception exception)
            => exception is AggregateException aggregate
               ? aggregate.InnerExceptions.Count > 0
               : exception.InnerException != null;

        /// <summary>
        /// Source, numeric HResult and - for a <see cref="System.Net.WebException"/> -
        /// the Status and the HTTP status code as a JSON number. HResult is .NET's
        /// stable, locale independent error code. Guarded throughout: reading these runs
        /// arbitrary exception code.
        /// </summary>
        private static void AddExtras(JObject shape, Exception exception)
        {
            // One try covers every read, so a throwing Source getter also loses hResult and the
            // WebException fields.
            try
            {
                string source = exception.Source;
                if (!string.IsNullOrEmpty(source))
                {
                    shape["source"] = source;
                }
                shape["hResult"] = exception.HResult;
                if (exception is System.Net.WebException webException)
                {
                    shape["status"] = webException.Status.ToString();
                    if (webException.Response is System.Net.HttpWebResponse response)
                    {
                        // Written only when a response object exists; a timeout or DNS failure
                        // gives status alone.
                        shape["httpStatus"] = (int)response.StatusCode;
                    }
                }
            }
            catch (Exception)
            {
                // Diagnostics must never break the host.
            }
        }

        private static JArray Frames(Exception exception)
        {
            string raw = SafeStackTrace(exception);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            var frames = new JArray();
            int omitted = 0;
            // Splitting on LF alone leaves CR on Windows lines; Trim removes it along with the
            // indentation.
            foreach (string line in raw.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }
                // Lines past MaxFrames are counted, not kept. For example, 130 frames give 100
                // lines plus "[+30 more frames omitted]".
                if (frames.Count >= MaxFrames)
                {
                    omitted++;
                    continue;
                }
                frames.Add(trimmed);
            }
            if (omitted > 0)
            {
                frames.Add("[+" + omitted.ToString(CultureInfo.InvariantCulture)
                         + " more frames omitted]");
            }
            // A trace of only blank lines gives null, so no empty stackTrace array is written.
            return frames.Count == 0 ? null : frames;
        }

        /// <summary>
        /// The reads below run code the caller wrote. An
        /// <see cref="Exception"/>-derived type can override <c>Message</c> to
        /// throw, which would otherwise escape this method and abort logging of the
        /// caller's own failure.
        /// </summary>
        private static string SafeTypeName(Exception exception)
        {
            // Unguarded: GetType cannot be overridden, so this read runs no caller code.
            Type type = exception.GetType();
            return type.FullName ?? type.Name;
        }

        private static string SafeMessage(Exception exception)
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

        private static string SafeStackTrace(Exception exception)
        {
            try
            {
                return exception.StackTrace;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For example, 4100 chars with max 4000 keep 4000 and append "... [truncated 100 chars]".
        /// </summary>
        private static string Limit(string text, int max)
            => text != null && text.Length > max
                ? text.Substring(0, max)
                  + "... [truncated "
                  + (text.Length - max).ToString(CultureInfo.InvariantCulture)
                  + " chars]"
                : text;
    }
}
