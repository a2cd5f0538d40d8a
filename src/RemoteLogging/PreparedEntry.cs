using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// An entry ready to go on the wire. Kept with its own byte size because the shipping
    /// limit is about the bytes that leave this host.
    /// </summary>
    internal sealed class PreparedEntry
    {
        public PreparedEntry(string json, int bytes, RemoteLogLevel level)
        {
            // Bytes is given by the caller and not computed here; it has to match the encoded
            // Json.
            Json = json;
            Bytes = bytes;
            Level = level;
        }

        public string Json { get; }

        public int Bytes { get; }

        public RemoteLogLevel Level { get; }
    }

    /// <summary>Thrown while building an entry when it would exceed a shed limit.</summary>
    internal sealed class EntryTooLargeException : Exception
    {
        public EntryTooLargeException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A text writer that abandons a piece of JSON the moment it outgrows its budget,
    /// instead of materializing it first. The budget counts characters, not bytes.
    /// </summary>
    internal sealed class BoundedTextWriter : TextWriter
    {
        private readonly int _maxChars;
        private readonly StringBuilder _builder = new StringBuilder();

        public BoundedTextWriter(int maxChars) : base(CultureInfo.InvariantCulture)
        {
            _maxChars = maxChars;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            // The check comes before the append, so the buffer never grows past maxChars.
            Reserve(1);
            _builder.Append(value);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            // A single large write that would overflow throws before any of it is kept.
            Reserve(count);
            _builder.Append(buffer, index, count);
        }

        public override void Write(string value)
        {
            if (value == null)
            {
                return;
            }
            Reserve(value.Length);
            _builder.Append(value);
        }

        public override string ToString() => _builder.ToString();

        private void Reserve(int count)
        {
            // The budget counts UTF-16 chars, so the encoded byte size can be larger.
            if (_builder.Length + count > _maxChars)
            {
                throw new EntryTooLargeException(
                    "context is larger than " +
                    _maxChars.ToString(CultureInfo.InvariantCulture) + " characters");
            }
        }
    }

    /// <summary>
    /// Writes JSON while watching its own depth.
    ///
    /// <para>A caller can hand this library an object graph that never terminates - every
    /// log4net <c>PropertiesDictionary</c> carries an <c>AppDomain</c> holding live
    /// <c>Thread</c>s, which hold a <c>LogicalThreadContext</c>, which holds that
    /// dictionary back again. Written without a guard it simply dies on
    /// <c>StackOverflowException</c>, which .NET cannot catch: it terminates the
    /// process - and here the host is often an essential service that must keep running.</para>
    ///
    /// <para>The depth is checked where JSON starts a container, before anything is
    /// reflected. A document that bloats without ever getting deeper is not caught here -
    /// its <em>width</em> is what the size check is for.</para>
    ///
    /// <para>Setting <c>ReferenceLoopHandling.Ignore</c> was considered and rejected: it
    /// changes the shape of the logged data to accommodate a caller's bad structure.</para>
    /// </summary>
    internal sealed class BoundedJsonWriter : JsonTextWriter
    {
        private readonly int _maxDepth;

        public BoundedJsonWriter(TextWriter textWriter, int maxDepth) : base(textWriter)
        {
            _maxDepth = maxDepth;
        }

        public override void WriteStartObject()
        {
            CheckDepth();
            base.WriteStartObject();
        }

        public override void WriteStartArray()
        {
            CheckDepth();
            base.WriteStartArray();
        }

        private void CheckDepth()
        {
            // Top is the depth of containers already open, so with maxDepth 3 the fourth nested
            // start throws.
            if (Top >= _maxDepth)
            {
                throw new EntryTooLargeException(
                    "context is nested more than " +
                    _maxDepth.ToString(CultureInfo.InvariantCulture) +
                    " levels deep");
            }
        }
    }

}
