// Stand-in for the Amazon.Lambda.Serialization.SystemTextJson package, which NuGet here does not serve:
// DefaultLambdaJsonSerializer, really using System.Text.Json, shaped for events as the Lambda service sends them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.S3.Util;

namespace Amazon.Lambda.Serialization.SystemTextJson
{
    /// <summary>
    /// Reads Lambda events into their classes and writes handler responses. Property names match
    /// case-insensitively. Deserializing to object gives a JsonElement.
    /// </summary>
    public class DefaultLambdaJsonSerializer
    {
        /// <summary>
        /// Only this parameterless constructor exists here; the library's class also offers one
        /// taking an Action&lt;JsonSerializerOptions&gt; to adjust the options, and it implements
        /// ILambdaSerializer, which this class does not.
        /// </summary>
        public DefaultLambdaJsonSerializer()
        {
            SerializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
            };
            SerializerOptions.Converters.Add(new EpochDateTimeConverter());
            SerializerOptions.Converters.Add(new Base64MemoryStreamConverter());
            SerializerOptions.Converters.Add(new AttributeValueConverter());
            SerializerOptions.Converters.Add(new S3EventNotificationConverter());
            SerializerOptions.Converters.Add(new ConstantClassConverterFactory());
        }

        protected JsonSerializerOptions SerializerOptions { get; }

        public T Deserialize<T>(Stream requestStream)
        {
            // A bad payload surfaces here as System.Text.Json's own JsonException. The library's
            // serializer wraps it in its JsonSerializerException naming the target type. It can
            // also log the raw request when LAMBDA_NET_SERIALIZER_DEBUG is set, which this stub
            // never does.
            return JsonSerializer.Deserialize<T>(requestStream, SerializerOptions);
        }

        public void Serialize<T>(T response, Stream responseStream)
        {
            // Writes with no response logging, unlike the library's serializer under
            // LAMBDA_NET_SERIALIZER_DEBUG.
            JsonSerializer.Serialize(responseStream, response, SerializerOptions);
        }
    }

    /// <summary>
    /// DateTime from epoch seconds (a number, possibly with a fraction, as in DynamoDB and Kinesis
    /// records) or from an ISO 8601 string. Written as ISO 8601.
    /// </summary>
    internal class EpochDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                if (reader.TryGetInt64(out long seconds))
                {
                    return DateTime.UnixEpoch.AddSeconds(seconds);
                }
                return DateTime.UnixEpoch.AddMilliseconds(Math.Round(reader.GetDouble() * 1000));
            }
            if (reader.TokenType == JsonTokenType.String)
            {
                if (reader.TryGetDateTime(out DateTime value))
                {
                    return value;
                }
                return DateTime.Parse(reader.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
            throw new JsonException("Cannot read a DateTime from " + reader.TokenType);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }

    /// <summary>
    /// MemoryStream from a base64 string, as Kinesis record data arrives.
    /// </summary>
    internal class Base64MemoryStreamConverter : JsonConverter<MemoryStream>
    {
        public override MemoryStream Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return new MemoryStream(reader.GetBytesFromBase64());
        }

        public override void Write(Utf8JsonWriter writer, MemoryStream value, JsonSerializerOptions options)
        {
            writer.WriteBase64StringValue(value.ToArray());
        }
    }

    /// <summary>
    /// AWS SDK constants (OperationType, StreamViewType, InvocationType...) from their string
    /// value, through the type's static FindValue(string) or its string constructor.
    /// </summary>
    internal class ConstantClassConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(ConstantClass).IsAssignableFrom(typeToConvert);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            Type converterType = typeof(ConstantClassConverter<>).MakeGenericType(typeToConvert);
            return (JsonConverter)Activator.CreateInstance(converterType);
        }

        private class ConstantClassConverter<T> : JsonConverter<T> where T : ConstantClass
        {
            private static readonly MethodInfo findValue = typeof(T).GetMethod("FindValue",
                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                string value = reader.GetString();
                if (value == null)
                {
                    return null;
                }
                if (findValue != null && typeof(T).IsAssignableFrom(findValue.ReturnType))
                {
                    return (T)findValue.Invoke(null, new object[] { value });
                }
                return (T)Activator.CreateInstance(typeof(T), value);
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value.Value);
            }
        }
    }

    /// <summary>
    /// DynamoDB attribute values in their typed JSON form: {"S":"x"}, {"N":"1"}, {"B":"base64"},
    /// {"BOOL":true}, {"NULL":true}, {"SS":[..]}, {"NS":[..]}, {"BS":[..]}, {"M":{..}}, {"L":[..]}.
    /// </summary>
    internal class AttributeValueConverter : JsonConverter<AttributeValue>
    {
        public override AttributeValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("A DynamoDB attribute value must be an object");
            }
            var attribute = new AttributeValue();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string type = reader.GetString();
                reader.Read();
                switch (type.ToUpperInvariant())
                {
                    case "S":
                        attribute.S = reader.GetString();
                        break;
                    case "N":
                        attribute.N = reader.TokenType == JsonTokenType.Number
                            ? RawNumberText(ref reader) : reader.GetString();
                        break;
                    case "B":
                        attribute.B = new MemoryStream(reader.GetBytesFromBase64());
                        break;
                    case "BOOL":
                        attribute.BOOL = reader.GetBoolean();
                        break;
                    case "NULL":
                        attribute.NULL = reader.GetBoolean();
                        break;
                    case "SS":
                        attribute.SS = ReadArray(ref reader, (ref Utf8JsonReader r) => r.GetString());
                        break;
                    case "NS":
                        attribute.NS = ReadArray(ref reader, (ref Utf8JsonReader r) =>
                            r.TokenType == JsonTokenType.Number ? RawNumberText(ref r) : r.GetString());
                        break;
                    case "BS":
                        attribute.BS = ReadArray(ref reader, (ref Utf8JsonReader r) => new MemoryStream(r.GetBytesFromBase64()));
                        break;
                    case "M":
                        attribute.M = ReadMap(ref reader, options);
                        attribute.IsMSet = true;
                        break;
                    case "L":
                        attribute.L = ReadArray(ref reader, (ref Utf8JsonReader r) => Read(ref r, typeof(AttributeValue), options));
                        attribute.IsLSet = true;
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            return attribute;
        }

        public override void Write(Utf8JsonWriter writer, AttributeValue value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            if (value.S != null)
            {
                writer.WriteString("S", value.S);
            }
            else if (value.N != null)
            {
                writer.WriteString("N", value.N);
            }
            else if (value.B != null)
            {
                writer.WriteBase64String("B", value.B.ToArray());
            }
            else if (value.IsBOOLSet)
            {
                writer.WriteBoolean("BOOL", value.BOOL);
            }
            else if (value.SS != null && value.SS.Count > 0)
            {
                WriteStrings(writer, "SS", value.SS);
            }
            else if (value.NS != null && value.NS.Count > 0)
            {
                WriteStrings(writer, "NS", value.NS);
            }
            else if (value.BS != null && value.BS.Count > 0)
            {
                writer.WriteStartArray("BS");
                foreach (MemoryStream item in value.BS)
                {
                    writer.WriteBase64StringValue(item.ToArray());
                }
                writer.WriteEndArray();
            }
            else if (value.IsMSet)
            {
                writer.WriteStartObject("M");
                foreach (KeyValuePair<string, AttributeValue> entry in value.M)
                {
                    writer.WritePropertyName(entry.Key);
                    Write(writer, entry.Value, options);
                }
                writer.WriteEndObject();
            }
            else if (value.IsLSet)
            {
                writer.WriteStartArray("L");
                foreach (AttributeValue item in value.L)
                {
                    Write(writer, item, options);
                }
                writer.WriteEndArray();
            }
            else
            {
                writer.WriteBoolean("NULL", true);
            }
            writer.WriteEndObject();
        }

        private delegate TItem ItemReader<TItem>(ref Utf8JsonReader reader);

        private static string RawNumberText(ref Utf8JsonReader reader)
        {
            // A number given unquoted keeps its exact text.
            return System.Text.Encoding.UTF8.GetString(reader.HasValueSequence ? System.Buffers.BuffersExtensions.ToArray(reader.ValueSequence) : reader.ValueSpan.ToArray());
        }

        private static List<TItem> ReadArray<TItem>(ref Utf8JsonReader reader, ItemReader<TItem> readItem)
        {
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                throw new JsonException("Expected an array in a DynamoDB attribute value");
            }
            var items = new List<TItem>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                items.Add(readItem(ref reader));
            }
            return items;
        }

        private Dictionary<string, AttributeValue> ReadMap(ref Utf8JsonReader reader, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("Expected an object for a DynamoDB map attribute");
            }
            var map = new Dictionary<string, AttributeValue>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string key = reader.GetString();
                reader.Read();
                map[key] = Read(ref reader, typeof(AttributeValue), options);
            }
            return map;
        }

        private static void WriteStrings(Utf8JsonWriter writer, string name, List<string> values)
        {
            writer.WriteStartArray(name);
            foreach (string item in values)
            {
                writer.WriteStringValue(item);
            }
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// S3 notifications are read by the served AWSSDK.S3's own S3EventNotification.ParseJson.
    /// </summary>
    internal class S3EventNotificationConverter : JsonConverter<S3EventNotification>
    {
        public override S3EventNotification Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (JsonDocument document = JsonDocument.ParseValue(ref reader))
            {
                return S3EventNotification.ParseJson(document.RootElement.GetRawText());
            }
        }

        public override void Write(Utf8JsonWriter writer, S3EventNotification value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Records");
            JsonSerializer.Serialize(writer, value.Records, options);
            writer.WriteEndObject();
        }
    }
}
