using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RALDAZA
{
    /// <summary>
    /// Conversions used by Log, Result, Ultility and SeaweedFs. The string results follow the
    /// library's rule: "" means success, any other text is the error.
    /// </summary>
    public static class Convertor
    {
        /// <summary>
        /// Gives defaultValue when the text is empty or not a whole number, e.g. ("", 4000) gives 4000.
        /// </summary>
        public static int ToNumber(string value, int defaultValue)
        {
            return int.TryParse(value?.Trim(), out var number) ? number : defaultValue;
        }

        /// <summary>
        /// The object's JSON text, UTF-8 encoded, as Base64. value is null on error.
        /// </summary>
        public static string ObjectToBase64String(object obj, out string value)
        {
            value = null;
            try
            {
                value = Convert.ToBase64String(Encoding.UTF8.GetBytes(ToJson(obj)));
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

            return "";
        }

        public static string JsonToObject<T>(string json, out T value)
        {
            value = default(T);
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

            // Empty or "null" text gives no object, which callers cannot use.
            if (value == null)
            {
                return $"JsonToObject: no {typeof(T).Name} in: {json}";
            }

            return "";
        }

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// A copy whose property names, in nested objects and arrays too, start with a lowercase letter.
        /// </summary>
        public static JObject ToCamelCase(this JObject obj)
        {
            return (JObject)ToCamelCaseToken(obj);
        }

        static JToken ToCamelCaseToken(JToken token)
        {
            switch (token)
            {
                case JObject jObject:
                    return new JObject(jObject.Properties().Select(p =>
                        new JProperty(p.Name.Length == 0 ? p.Name : char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1), ToCamelCaseToken(p.Value))));
                case JArray jArray:
                    return new JArray(jArray.Select(ToCamelCaseToken));
                default:
                    return token.DeepClone();
            }
        }
    }
}
