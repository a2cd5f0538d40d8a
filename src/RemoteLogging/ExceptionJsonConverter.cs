using System;
using Newtonsoft.Json;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Serializes an arbitrary <see cref="Exception"/> field as the normalized service shape
    /// instead of Newtonsoft's default exception shape.
    /// </summary>
    internal sealed class ExceptionJsonConverter : JsonConverter
    {
        /// <summary>
        /// May be null; ExceptionShape then writes the message unredacted.
        /// </summary>
        private readonly Func<string, string> _scrubText;

        public ExceptionJsonConverter(Func<string, string> scrubText)
        {
            _scrubText = scrubText;
        }

        /// <summary>
        /// Write-only: a serializer never routes a read through this converter.
        /// </summary>
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
            => typeof(Exception).IsAssignableFrom(objectType);

        public override void WriteJson(
            JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null value reaches here as null, and From returns null for it.
            var shape = ExceptionShape.From(value as Exception, _scrubText);
            if (shape == null)
            {
                writer.WriteNull();
                return;
            }
            // A JObject is itself a JSON value, so the containing object keeps comma
            // placement and nesting correct.
            shape.WriteTo(writer);
        }

        public override object ReadJson(
            JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
