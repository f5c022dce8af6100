/*
 * Converts objects to and from compact JSON with Json.NET, omitting null properties in both modes.
 * Serialize and Deserialize tolerate errors, while the DontSwallowErrors variants let Json.NET
 * exceptions reach the caller.
 */
using Newtonsoft.Json;
using System.Text;

namespace Renmelor.Agent.Lambda.Rest
{
    public class RenmelorSerializer
    {
        private static readonly JsonSerializerSettings _swallowerSerializerSettings;
        private static readonly JsonSerializerSettings _serializerSettings;

        static RenmelorSerializer()
        {
            _swallowerSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            };

            // Setting Handled tells Json.NET to skip the failing member and carry on, so the
            // output can lack members instead of an exception being thrown.
            _swallowerSerializerSettings.Error += (sender, args) => { 
                args.ErrorContext.Handled = true; 
            };

            _serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            };
        }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.None, _swallowerSerializerSettings);
        }

        /// <summary>
        /// The bytes are decoded as UTF-8 before parsing; the same holds for
        /// DeserializeDontSwallowErrors.
        /// </summary>
        public static T Deserialize<T>(byte[] bytes)
        {
            string jsonStr = Encoding.UTF8.GetString(bytes);
            return JsonConvert.DeserializeObject<T>(jsonStr, _swallowerSerializerSettings);
        }

        public static string SerializeDontSwallowErrors(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.None, _serializerSettings);
        }

        public static T DeserializeDontSwallowErrors<T>(byte[] bytes)
        {
            string jsonStr = Encoding.UTF8.GetString(bytes);
            return JsonConvert.DeserializeObject<T>(jsonStr, _serializerSettings);
        }
    }
}
