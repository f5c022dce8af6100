/*
 * Converts JSON in several forms into plain .NET dictionaries. GetDictionary picks a path by the
 * input's runtime type: strings are parsed by Parse, tokens and other objects go through
 * ToDictionary, and existing dictionaries are copied entry by entry. ToPlainValue walks each token
 * recursively, turning objects, arrays and scalars into dictionaries, lists and values, while
 * values that are not tokens are kept as they are.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmelor.Agent.Utils
{
    public static class JsonUtils
    {
        /// <summary>
        /// Turns a JSON object into a dictionary. The value may be a JSON string, a Newtonsoft
        /// JToken, an IDictionary, or any other object (converted through Newtonsoft). Nested
        /// objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, and other
        /// values their plain .NET value (string, long, double, bool, null); date-like strings stay
        /// strings. Null, an empty string and JSON null give an empty dictionary; JSON that is not
        /// an object throws ArgumentException, invalid JSON throws JsonReaderException.
        /// </summary>
        public static IDictionary<string, object> GetDictionary(object obj)
        {
            if (obj == null)
            {
                return new Dictionary<string, object>();
            }

            string json = obj as string;
            if (json != null)
            {
                // A string holding only whitespace also gives an empty dictionary, not a parse
                // error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new Dictionary<string, object>();
                }
                return ToDictionary(Parse(json));
            }

            JToken token = obj as JToken;
            if (token != null)
            {
                return ToDictionary(token);
            }

            // Non-generic dictionaries, Dictionary<string, object> among them, are copied here;
            // keys that convert to the same string keep the last value.
            IDictionary dictionary = obj as IDictionary;
            if (dictionary != null)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                foreach (DictionaryEntry entry in dictionary)
                {
                    result[Convert.ToString(entry.Key)] = ToPlainValue(entry.Value);
                }
                return result;
            }

            // Reached only by generic dictionaries that do not also implement the non-generic
            // IDictionary.
            IDictionary<string, object> genericDictionary = obj as IDictionary<string, object>;
            if (genericDictionary != null)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> entry in genericDictionary)
                {
                    result[entry.Key] = ToPlainValue(entry.Value);
                }
                return result;
            }

            // Other objects are serialized by Newtonsoft; a plain object becomes a JObject of its
            // properties, while a list or number gives a non-object token and ToDictionary throws.
            return ToDictionary(JToken.FromObject(obj));
        }

        private static JToken Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                // Keeps date-like strings as strings, where the reader would otherwise turn them
                // into DateTime values.
                reader.DateParseHandling = DateParseHandling.None;
                return JToken.Load(reader);
            }
        }

        private static IDictionary<string, object> ToDictionary(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return new Dictionary<string, object>();
            }
            JObject jsonObject = token as JObject;
            if (jsonObject == null)
            {
                throw new ArgumentException("JSON object expected, but got " + token.Type);
            }
            // ToPlainValue returns a Dictionary<string, object> for an object token, so this cast
            // holds.
            return (IDictionary<string, object>)ToPlainValue(jsonObject);
        }

        private static object ToPlainValue(object value)
        {
            JToken token = value as JToken;
            if (token == null)
            {
                // Non-token values, including nested collections from a copied dictionary, come
                // back untouched, so tokens inside them are not converted.
                return value;
            }
            switch (token.Type)
            {
                // For example {"a":[1,{"b":null}]} becomes a dictionary whose "a" is a list
                // holding 1 and a dictionary with "b" = null.
                case JTokenType.Object:
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        dictionary[property.Name] = ToPlainValue(property.Value);
                    }
                    return dictionary;
                case JTokenType.Array:
                    List<object> list = new List<object>();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(ToPlainValue(item));
                    }
                    return list;
                case JTokenType.Property:
                    // A property stands for its value; its name is dropped.
                    return ToPlainValue(((JProperty)token).Value);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    JValue jsonValue = token as JValue;
                    // A scalar gives the value its JValue holds; any other token type falls back
                    // to its JSON text.
                    return jsonValue != null ? jsonValue.Value : token.ToString();
            }
        }
    }
}
