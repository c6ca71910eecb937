/*
 * Wraps Newtonsoft.Json serialization and deserialization in ErrorOr results. Both directions
 * share one indented, null-omitting settings object unless the caller passes its own.
 */
using System;
using Newtonsoft.Json;
using RALDAZA;
using ErrorOr;
using RALDAZA.Core;

namespace RALDAZA.Utils
{
    public static class JsonExtensions
    {
        // Dùng chung 1 setting cho ổn định: format đẹp + null handling
        private static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// A null object is a success with an empty string, not an error.
        /// </summary>
        public static ErrorOr<string> ToJsonString<T>(
            this T obj,
            JsonSerializerSettings settings = null)
        {
            // Ở đây return string.Empty để an toàn với log/API
            if (obj == null)
                return string.Empty;

            try
            {
                // Passing settings replaces DefaultSettings entirely instead of merging with it.
                return JsonConvert.SerializeObject(obj, settings ?? DefaultSettings);
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }

        public static ErrorOr<T> FromJson<T>(
            this string json,
            JsonSerializerSettings settings = null)
        {
            if (Common.IsEmpty(json))
                return ErrorOr.Error.Validation("General.Validation", "JSON rỗng.");

            try
            {
                var result = JsonConvert.DeserializeObject<T>(json, settings ?? DefaultSettings);
                // The JSON text "null" deserializes to null for reference types and is reported as
                // a validation error.
                if (result == null)
                    return ErrorOr.Error.Validation("General.Validation", "JSON deserialize ra null.");

                return result;
            }
            catch (Exception ex)
            {
                return ex.ToError();
            }
        }
    }
}
