// Small working replacement of the LitJson library's reader and writer that src/JSon.cs calls, handing the work on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LitJson
{
    public enum JsonToken
    {
        None, ObjectStart, PropertyName, ObjectEnd, ArrayStart, ArrayEnd,
        Int, Long, Double, String, Boolean, Null
    }

    public class JsonException : Exception
    {
        public JsonException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Reads a JSON text token by token; numbers come as Int, Long or Double as they fit.</summary>
    public class JsonReader
    {
        readonly List<KeyValuePair<JsonToken, object>> tokens = new List<KeyValuePair<JsonToken, object>>();
        int position = -1;

        public JsonReader(string json)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                    Flatten(document.RootElement);
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new JsonException("Invalid JSON: " + e.Message, e);
            }
        }

        public JsonToken Token { get; private set; }
        public object Value { get; private set; }

        public bool Read()
        {
            if (++position >= tokens.Count)
            {
                Token = JsonToken.None;
                Value = null;
                return false;
            }
            Token = tokens[position].Key;
            Value = tokens[position].Value;
            return true;
        }

        void Add(JsonToken token, object value) { tokens.Add(new KeyValuePair<JsonToken, object>(token, value)); }

        void Flatten(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Add(JsonToken.ObjectStart, null);
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        Add(JsonToken.PropertyName, property.Name);
                        Flatten(property.Value);
                    }
                    Add(JsonToken.ObjectEnd, null);
                    break;
                case JsonValueKind.Array:
                    Add(JsonToken.ArrayStart, null);
                    foreach (JsonElement item in element.EnumerateArray())
                        Flatten(item);
                    Add(JsonToken.ArrayEnd, null);
                    break;
                case JsonValueKind.String: Add(JsonToken.String, element.GetString()); break;
                case JsonValueKind.True: Add(JsonToken.Boolean, true); break;
                case JsonValueKind.False: Add(JsonToken.Boolean, false); break;
                case JsonValueKind.Null: Add(JsonToken.Null, null); break;
                case JsonValueKind.Number:
                    int i; long l;
                    if (element.TryGetInt32(out i)) Add(JsonToken.Int, i);
                    else if (element.TryGetInt64(out l)) Add(JsonToken.Long, l);
                    else Add(JsonToken.Double, element.GetDouble());
                    break;
            }
        }
    }

    /// <summary>Writes JSON into a StringBuilder as each call comes.</summary>
    public class JsonWriter
    {
        readonly StringBuilder output;
        readonly MemoryStream buffer = new MemoryStream();
        Utf8JsonWriter writer;

        public JsonWriter(StringBuilder sb) { output = sb; }

        public bool PrettyPrint { get; set; }

        Utf8JsonWriter Writer
        {
            get
            {
                if (writer == null)
                    writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = PrettyPrint, SkipValidation = true });
                return writer;
            }
        }

        void Emit(Action<Utf8JsonWriter> write)
        {
            write(Writer);
            writer.Flush();
            output.Append(Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
            buffer.SetLength(0);
        }

        public void WriteObjectStart() { Emit(w => w.WriteStartObject()); }
        public void WriteObjectEnd() { Emit(w => w.WriteEndObject()); }
        public void WriteArrayStart() { Emit(w => w.WriteStartArray()); }
        public void WriteArrayEnd() { Emit(w => w.WriteEndArray()); }
        public void WritePropertyName(string name) { Emit(w => w.WritePropertyName(name)); }
        public void Write(string value) { Emit(w => { if (value == null) w.WriteNullValue(); else w.WriteStringValue(value); }); }
        public void Write(bool value) { Emit(w => w.WriteBooleanValue(value)); }
        public void Write(int value) { Emit(w => w.WriteNumberValue(value)); }
        public void Write(long value) { Emit(w => w.WriteNumberValue(value)); }
        public void Write(ulong value) { Emit(w => w.WriteNumberValue(value)); }
        public void Write(double value) { Emit(w => w.WriteNumberValue(value)); }
    }
}
