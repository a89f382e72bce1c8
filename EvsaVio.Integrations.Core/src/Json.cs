/*
 * Converts between JSON text and Dictionary<string, object> with JavaScriptSerializer. Its typed
 * getters are lenient: on missing or odd values they return a fallback, null or false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace EvsaVio.Integrations.Core
{
    /// <summary>Minimal JSON parse/serialise to/from Dictionary&lt;string, object&gt;.</summary>
    public static class Json
    {
        private static JavaScriptSerializer NewSerializer()
        {
            // Raises the serializer's length limit so that large responses parse; longer text
            // makes DeserializeObject throw, and Parse passes that exception on.
            return new JavaScriptSerializer { MaxJsonLength = 33554432 };
        }

        public static Dictionary<string, object> Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return new Dictionary<string, object>();
            var o = NewSerializer().DeserializeObject(text) as Dictionary<string, object>;
            // A JSON array or scalar at the top level also yields an empty dictionary.
            return o ?? new Dictionary<string, object>();
        }

        public static string Serialize(object value)
        {
            return NewSerializer().Serialize(value);
        }

        public static string GetString(IDictionary<string, object> obj, string key, string fallback = null)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v != null) return v.ToString();
            return fallback;
        }

        public static long? GetLong(IDictionary<string, object> obj, string key)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v != null)
            {
                // Numeric strings convert too, so "17" gives 17; anything unconvertible gives
                // null.
                try { return Convert.ToInt64(v); } catch { return null; }
            }
            return null;
        }

        public static bool GetBool(IDictionary<string, object> obj, string key)
        {
            object v;
            if (obj != null && obj.TryGetValue(key, out v) && v != null)
            {
                if (v is bool) return (bool)v;
                // Numbers and numeric strings count as true when non-zero, so "1" is true, while
                // the string "true" fails conversion and gives false.
                try { return Convert.ToInt64(v) != 0; } catch { return false; }
            }
            return false;
        }
    }
}
